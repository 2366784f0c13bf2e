/// <summary>
/// Predicate delegate that returns true or false for a single given Foliage.
/// </summary>
public delegate bool FoliagePred(Foliage foliage);
