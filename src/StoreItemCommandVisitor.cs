/// <summary>
/// Callback per store command that holds a storage slot.
/// </summary>
public delegate void StoreItemCommandVisitor(StoreItemCommand command);
