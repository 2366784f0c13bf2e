/// <summary>
/// Variant entry of an instanced item type: RollVariant picks it by quality and chance, and
/// PostInit colorizes its prefab and cosmetic.
/// </summary>
public class InstancedItemTypeVariant : OctDatGlobal
{
	public InstancedItemTypeVariant(OctDatGlobalInitializer initializer) : base(initializer)
	{
	}
	public float minQuality;

	public float chanceFrom = 1f;
	public float chanceTo = 1f;
	public float maxQuality = float.MaxValue;

	public ItemBehavior prefab;
	public CharacterCosmetic equipmentCosmetic;
}
