/// <summary>
/// Returns true for belongings that pass the test.
/// </summary>
public delegate bool BelongingPred(BelongingFacet belonging);
