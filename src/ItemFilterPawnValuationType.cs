/// <summary>
/// A data-defined factory for item-filter valuations. Instance builds one for a pawn from its
/// filter and flag. Matches accepts an existing valuation only if it has the same filter reference
/// and the same includeRelated value.
/// </summary>
public class ItemFilterPawnValuationType : PawnValuationType
{
	public ItemFilterPawnValuationType(OctDatGlobalInitializer initializer) : base(initializer)
	{
	}

	public override PawnValuation Instance(Pawn pawn)
	{
		return new ItemFilterPawnValuation(pawn, this.itemFilter, this.includeRelated);
	}

	public override bool Matches(PawnValuation existing)
	{
		ItemFilterPawnValuation itemFilterPawnValuation = existing as ItemFilterPawnValuation;
		return itemFilterPawnValuation != null && itemFilterPawnValuation.itemFilter == this.itemFilter && itemFilterPawnValuation.includeRelated == this.includeRelated;
	}

	public IItemFilter itemFilter;
	public bool includeRelated = true;
}
