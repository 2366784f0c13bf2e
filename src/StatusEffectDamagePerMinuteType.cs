/*
 * Status effect type carrying damagePerMinute, which defaults to 1.
 */
using UnityEngine;

public class StatusEffectDamagePerMinuteType : StatusEffectType
{
	public StatusEffectDamagePerMinuteType(OctDatGlobalInitializer initializer) : base(initializer)
	{
	}

	public float damagePerMinute = 1f;
}
