/// <summary>
/// Holds one multiplier on a stat, defaulting to 1, and SetMultiplier re-clamps the stat's
/// dependencies. ToString gives the change as a percentage, so 1.25 shows "+25%" and 0.8 shows
/// "-20%", followed by the time left when a timeout is set.
/// </summary>
public class StatMultiplier : StatDelta
{
	public float multiplier { get; private set; } = 1f;

	public void SetMultiplier(float multiplier)
	{
		this.multiplier = multiplier;
		this.stat.ClampDependencies();
	}

	public StatMultiplier(StatFacet facet, Stat stat, string name, float timeout) : base(facet, stat, name, timeout)
	{
	}

	public StatMultiplier(OctSaveInitializer initializer) : base(initializer)
	{
	}

	public override string ToString()
	{
		string text = this.name;
		if (multiplier > 1f)
		{
			text = text + ": +" + UnityEngine.Mathf.RoundToInt(multiplier * 100f - 100f).ToString() + "%";
		}
		else
		{
			text = text + ": " + UnityEngine.Mathf.RoundToInt(multiplier * 100f - 100f).ToString() + "%";
		}
		if (!this.timeout.IsZero())
		{
			text = text + " " + Manager<TimeManager>.Instance.TimeUntil(this.timeout);
		}
		return text;
	}
}
