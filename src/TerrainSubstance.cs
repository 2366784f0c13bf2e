/*
 * A data-defined terrain substance holding color, mineral, dig and texture settings. Non-default
 * instances register with TerrainManager. mineralMed uses float.MaxValue to mean not set, and
 * PostInit fills it in.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class TerrainSubstance : OctDatGlobal
{
	public List<TerrainSubstanceSeason> seasons = new List<TerrainSubstanceSeason>();

	public float mineralOrderOffset;

	public byte index;

	public string name;

	public bool mineral;

	public float mineralDensity;

	public float mineralRarity;

	public float mineralFloor;

	/// <summary>
	/// Left at float.MaxValue, this value means PostInit derives it.
	/// </summary>
	public float mineralMed = float.MaxValue;

	public float mineralCeil;

	public float mineralHardCeil = 1f;

	public int health;

	public string digItemTypeName;

	public float healthPerDigItem;

	public float digDifficulty = 1f;

	public bool transitionToEmpty;

	public bool topOnly;

	public Color color;

	public float hueRange;

	public bool burns;

	public TerrainMask mask;

	public TerrainDetails macroDetails;

	public TerrainDetails microDetails;

	/// <summary>
	/// For example, index 3 with offset 0.5 gives an order of 3.5.
	/// </summary>
	public float mineralOrder => (float)(int)index + mineralOrderOffset;

	public TerrainSubstance(OctDatGlobalInitializer initializer)
		: base(initializer)
	{
		if (!initializer.forDefaults)
		{
			Manager<TerrainManager>.Instance.RegisterSubstance(this);
		}
	}

	public override void PostInit()
	{
		base.PostInit();
		if (mineralMed == float.MaxValue)
		{
			// For example, floor 0.2 and ceiling 0.6 give 0.4.
			mineralMed = (mineralFloor + mineralCeil) * 0.5f;
		}
	}
}
