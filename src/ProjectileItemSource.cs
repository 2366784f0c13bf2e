/// <summary>
/// Records which item a projectile came from: either an instanced item, whose type is taken from
/// it, or an item type with a stack instance. None has all three fields null.
/// </summary>
public struct ProjectileItemSource {
	public IItemType itemType;
	public InstancedItem instancedItem;
	public StackedItemInstance stackedInstance;

	public static ProjectileItemSource None = new  ProjectileItemSource();

	public ProjectileItemSource(InstancedItem instancedItem) {
		this.stackedInstance = null;
		this.itemType = instancedItem.type;
		this.instancedItem = instancedItem;
	}

	public ProjectileItemSource(IItemType itemType, StackedItemInstance stackedInstance) {
		this.instancedItem = null;
		this.itemType = itemType;
		this.stackedInstance = stackedInstance;
	}
}
