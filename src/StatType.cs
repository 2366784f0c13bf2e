/*
 * Data definition of a stat, holding its name, bounds, starting value and linked stats; each one
 * built outside default setup registers itself with StatManager.
 */
using System.Collections.Generic;

public class StatType : OctDatGlobal
{
	public StatType(OctDatGlobalInitializer initializer) : base(initializer)
	{
		if (!initializer.forDefaults)
		{
			Manager<StatManager>.Instance.AddStatType(this);
		}
	}

	public string name;

	public float min;

	public float max;

	public float initial;

	public bool hidden;

	public bool trackLastLoss;

	public string minStat;

	public string maxStat;

	public List<string> dependencies;
}
