/// <summary>
/// Counts the context kingdom's item belongings of itemType and compares the total with count,
/// using the configured comparison. It scores 1 when the comparison holds and 0 otherwise. A
/// missing kingdom or an unrecognised comparison also scores 0.
/// </summary>
public class HasItemsOctScriptCondition : OctScriptCondition
{
	public HasItemsOctScriptCondition(OctDatGlobalInitializer initializer) : base(initializer)
	{
	}

	public override float Score(OctScriptContext context)
	{
		Kingdom kingdom = context.GetValue(this.kingdomKey) as Kingdom;
		if (kingdom == null)
		{
			return 0f;
		}
		float num = 0f;
		foreach (BelongingFacet facet in kingdom.faction.belongings.belongings)
		{
			ItemBelongingFacet itemBelongingFacet = facet as ItemBelongingFacet;
			// With includeInventories false, only items whose inActor is set are counted.
			if (itemBelongingFacet != null && itemBelongingFacet.item.type == this.itemType && (this.includeInventories || itemBelongingFacet.item.inActor != null))
			{
				// An instanced item adds one, while a stacked item adds its number of instances.
				if (itemBelongingFacet.item is InstancedItem)
				{
					num += 1f;
				}
				else
				{
					StackedItem stackedItem = itemBelongingFacet.item as StackedItem;
					if (stackedItem != null)
					{
						num += (float)stackedItem.instances.Count;
					}
				}
			}
		}
		// With the defaults GreaterOrEqual and count 1, a single stack of 3 gives 3 ≥ 1 and scores
		// 1. No matching items give 0 and score 0.
		switch (this.comparison)
		{
		case OctScriptComparison.Less:
			return (num >= (float)this.count) ? 0f : 1f;
		case OctScriptComparison.LessOrEqual:
			return (num <= (float)this.count) ? 1f : 0f;
		case OctScriptComparison.Equal:
			return (num != (float)this.count) ? 0f : 1f;
		case OctScriptComparison.GreaterOrEqual:
			return (num >= (float)this.count) ? 1f : 0f;
		case OctScriptComparison.Greater:
			return (num <= (float)this.count) ? 0f : 1f;
		default:
			return 0f;
		}
	}

	public IItemType itemType;

	public string kingdomKey = "kingdom";

	public bool includeInventories = true;

	public OctScriptComparison comparison = OctScriptComparison.GreaterOrEqual;

	public int count = 1;
}
