/// <summary>
/// Predicate delegate that returns true or false for a single given Item.
/// </summary>
public delegate bool ItemPred(Item item);
