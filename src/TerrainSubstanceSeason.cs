/*
 * A data entry holding a substance's color and hue range for one named season.
 */
using UnityEngine;

public class TerrainSubstanceSeason : OctDatGlobal
{
	public string season;

	public Color color;

	public float hueRange;

	public TerrainSubstanceSeason(OctDatGlobalInitializer initializer)
		: base(initializer)
	{
	}
}
