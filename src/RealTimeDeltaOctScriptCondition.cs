/*
 * Reads a float timestamp from the context under key. It scores 1 once more than delta seconds of
 * real time have passed since then. A missing or non-float value scores 0.
 */
using UnityEngine;

public class RealTimeDeltaOctScriptCondition : OctScriptCondition
{
	public RealTimeDeltaOctScriptCondition(OctDatGlobalInitializer initializer) : base(initializer)
	{
	}

	public override float Score(OctScriptContext context)
	{
		float a;
		object value;
		if ((value = context.GetValue(this.key)) is float)
		{
			a = (float)value;
			if (Time.realtimeSinceStartup - a > this.delta)
			{
				return 1f;
			}
		}
		return 0f;
	}

	private string key;

	private float delta;
}
