/*
 * Fruit ripeness stage record: name, ripeness, harvest difficulty (default 0.875), yield (default
 * 1), item type and colour.
 */
using UnityEngine;

public class FruitStage : OctDatGlobal
{
	public string name;
	public float ripeness;
	public float harvestDifficulty { get; private set; } = 0.875f;
	public float yield { get; private set; } = 1;
	public StackedItemType itemType { get; private set; }
	public Color color = Color.white;

	public FruitStage(OctDatGlobalInitializer initializer) : base(initializer)
	{
	}
}
