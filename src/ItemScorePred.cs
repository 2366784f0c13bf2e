/// <summary>
/// Scoring delegate that maps a single given Item to a float score.
/// </summary>
public delegate float ItemScorePred(Item item);
