/// <summary>
/// Void visitor delegate invoked with one Foliage at a time, returning no result.
/// </summary>
public delegate void FoliageVisitor(Foliage foliage);
