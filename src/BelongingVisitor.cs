/// <summary>
/// Callback per belonging of a belongings facet.
/// </summary>
public delegate void BelongingVisitor(BelongingFacet belonging);
