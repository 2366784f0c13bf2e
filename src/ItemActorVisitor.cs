/// <summary>
/// Void visitor delegate invoked with one ItemActor at a time, returning no result.
/// </summary>
public delegate void ItemActorVisitor(ItemActor item);
