/// <summary>
/// Stacked item type carrying a reference to a ProjectileType.
/// </summary>
public class ProjectileStackedItemType : StackedItemType
{
    public ProjectileType projectileType;

    public ProjectileStackedItemType(OctDatGlobalInitializer initializer) : base(initializer) { }
}
