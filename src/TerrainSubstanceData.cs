/*
 * Mutable color state for a substance, with from and to colors, hue ranges and t. The substance
 * constructor sets both ends to the substance's own values with t at 1. The save constructor
 * leaves every field at its default.
 */
using UnityEngine;

public class TerrainSubstanceData
{
	public Color color;

	public float hueRange;

	public Color colorFrom;

	public Color colorTo;

	public float hueRangeFrom;

	public float hueRangeTo;

	public float t;

	public TerrainSubstanceData(TerrainSubstance substance)
	{
		color = substance.color;
		hueRange = substance.hueRange;
		colorFrom = color;
		colorTo = color;
		hueRangeFrom = hueRange;
		hueRangeTo = hueRange;
		t = 1f;
	}

	public TerrainSubstanceData(OctSaveInitializer initializer)
	{
	}
}
