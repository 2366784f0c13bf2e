/// <summary>
/// Salvage output with a count; subclasses choose the output type from the salvaged item.
/// </summary>
public abstract class ItemSalvageComponent : OctDatGlobal
{
    public int count;

    public ItemSalvageComponent(OctDatGlobalInitializer initializer) : base(initializer) { }

    public abstract IItemType ResolveType(Item item);
}
