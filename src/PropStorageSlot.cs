/// <summary>
/// One storage slot of a prop: the item stored in it and the command bringing an item to it.
/// Slots live in an array and are written in place.
/// </summary>
public struct PropStorageSlot
{
	public ItemActor item;

	public StoreItemCommand storeCmd;
}
