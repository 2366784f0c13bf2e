/*
 * Holds one numeric modifier for a stat, and SetModifier re-clamps the stat's dependencies.
 * ToString shows the name and the rounded amount with its sign, so 2.6 gives "Name: +3" and -4
 * gives "Name: -4", followed by the time left when a timeout is set.
 */
using UnityEngine;

public class StatModifier : StatDelta
{
	public float modifier { get; private set; }

	public void SetModifier(float modifier)
	{
		this.modifier = modifier;
		this.stat.ClampDependencies();
	}

	public StatModifier(StatFacet facet, Stat stat, string name, float timeout) : base(facet, stat, name, timeout)
	{
	}

	public StatModifier(OctSaveInitializer initializer) : base(initializer)
	{
	}

	public override string ToString()
	{
		string text = this.name;
		if (this.modifier > 0f)
		{
			text = text + ": +" + Mathf.RoundToInt(this.modifier);
		}
		else
		{
			text = text + ": " + Mathf.RoundToInt(this.modifier);
		}
		if (!this.timeout.IsZero())
		{
			text = text + " " + Manager<TimeManager>.Instance.TimeUntil(this.timeout);
		}
		return text;
	}
}
