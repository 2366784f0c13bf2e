/// <summary>
/// Void visitor delegate invoked with one Item at a time, returning no result.
/// </summary>
public delegate void ItemVisitor(Item item);
