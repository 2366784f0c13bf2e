/// <summary>
/// Weights a concrete item type when an abstract type resolves to one of its variants.
/// </summary>
public delegate float TypeResolutionScorer(IItemType type);
