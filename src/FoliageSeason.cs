/*
 * Season data record holding a growth rate, the season names it covers, and its colours.
 */
using System.Collections.Generic;

public class FoliageSeason : OctDatGlobal
{
	public float growRate;
	public List<string> seasons;
	public FoliageSeasonalColor colors;

	public FoliageSeason(OctDatGlobalInitializer initializer) : base(initializer)
	{
	}
}
