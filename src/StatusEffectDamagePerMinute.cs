using UnityEngine;

public class StatusEffectDamagePerMinute : StatusEffect
{
	public StatusEffectDamagePerMinuteType damageType
	{
		get
		{
			return this.type as StatusEffectDamagePerMinuteType;
		}
	}

	/// <summary>
	/// A positive damagePerMinute is taken from HealthPerMinute, so the character loses that much health a minute.
	/// </summary>
	public StatusEffectDamagePerMinute(StatusEffectType type, StatusEffectFacet affected) : base(type, affected)
	{
		this.healthMod = affected.character.stats.AddStatModifier("HealthPerMinute", type.name, -this.damageType.damagePerMinute, -1f);
	}

	public StatusEffectDamagePerMinute(OctSaveInitializer initializer) : base(initializer)
	{
	}

	public override void Destroy()
	{
		if (base.affected.character != null && base.affected.character.stats != null)
		{
			base.affected.character.stats.RemoveStatModifier(this.healthMod);
		}
		base.Destroy();
	}

	private StatModifier healthMod;
}
