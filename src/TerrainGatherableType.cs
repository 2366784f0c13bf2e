/*
 * A data-defined kind of gatherable, with the defaults below used where the data gives no value.
 * In the actor code, healthPerItem sets how much damage removes one item, itemType is what gets
 * dropped, and gatherCommandType is built by reflection. Non-default instances register with
 * TerrainManager.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

public class TerrainGatherableType : OctDatGlobal
{
	public List<TerrainGatherableTypeVariant> variants = new List<TerrainGatherableTypeVariant>();

	public string name { get; private set; }

	public float densityBasePerlin { get; private set; } = 0.66f;

	public int spacing { get; private set; } = 1;

	public float perlinScale { get; private set; } = 15f;

	public float healthPerItem { get; private set; } = 10f;

	public string attribute { get; private set; } = "Mining";

	public StackedItemType itemType { get; private set; }

	public string gatherSound { get; private set; } = "DigTerrain";

	public Type actorType { get; private set; }

	public Type behaviorType { get; private set; }

	public Type gatherCommandType { get; private set; }

	public TerrainGatherableType(OctDatGlobalInitializer initializer)
		: base(initializer)
	{
		if (!initializer.forDefaults)
		{
			Manager<TerrainManager>.Instance.AddGatherableType(this);
		}
	}
}
