/// <summary>
/// Scoring delegate that maps a single given Foliage to a float score.
/// </summary>
public delegate float FoliageScorePred(Foliage foliage);
