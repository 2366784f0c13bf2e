/// <summary>
/// Salvage output that always yields the configured itemType, whatever item is being salvaged.
/// </summary>
public class ExplicitItemSalvageComponent : ItemSalvageComponent
{
    public ItemType itemType;

    public ExplicitItemSalvageComponent(OctDatGlobalInitializer initializer) : base(initializer) { }

    public override IItemType ResolveType(Item item)
    {
        return itemType;
    }
}
