/// <summary>
/// Predicate delegate deciding whether a given IItemType is included in a selection.
/// </summary>
public delegate bool ItemIncludedDelegate(IItemType type);
