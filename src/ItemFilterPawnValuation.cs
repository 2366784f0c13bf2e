/*
 * Values items whose type passes an item filter. GetMultiplier turns an Item into its type, and
 * any other valuable that is not an item type gets 1. A direct filter match returns the pawn's
 * multiplier. When includeRelated is set, a match on any related type returns it as well. Summed
 * entries are merged by filter reference, in the same way as the other valuations.
 */
using System.Collections.Generic;

public class ItemFilterPawnValuation : PawnValuation
{
	public IItemFilter itemFilter { get; private set; }

	public bool includeRelated { get; private set; } = true;

	public ItemFilterPawnValuation(Pawn pawn, IItemFilter itemFilter, bool includeRelated = true) : base(pawn)
	{
		this.itemFilter = itemFilter;
		this.includeRelated = includeRelated;
	}

	public ItemFilterPawnValuation(OctSaveInitializer initializer) : base(initializer)
	{
	}

	public override void PopulateSummedValuation(List<SummedPawnValuation> summed, float strength = 1f, IPawnValuable affecting = null)
	{
		float num = 1f;
		if (affecting != null)
		{
			num = this.GetMultiplier(affecting, strength);
		}
		else
		{
			num = this.Multiplier(strength);
		}
		if (num == 1f)
		{
			return;
		}
		for (int i = 0; i < summed.Count; i++)
		{
			if (summed[i].reference == this.itemFilter)
			{
				SummedPawnValuation value = summed[i];
				value.multiplier *= num;
				summed[i] = value;
				return;
			}
		}
		summed.Add(new SummedPawnValuation(this.itemFilter, this.itemFilter.GetName(), num, false));
	}

	public override float GetMultiplier(IPawnValuable valuable, float strength)
	{
		IItemType itemType = valuable as IItemType;
		Item item = valuable as Item;
		// If the valuable is an Item, its type replaces the result of the IItemType cast.
		if (item != null)
		{
			itemType = item.type;
		}
		float multiplier = 1f;
		if (itemType != null)
		{
			if (this.itemFilter.Includes(itemType))
			{
				return this.Multiplier(strength);
			}
			if (this.includeRelated)
			{
				// Each related match assigns the same Multiplier(strength) value, so several
				// matches do not compound.
				itemType.VisitRelatedTypes(delegate(IItemType matchType)
				{
					if (this.itemFilter.Includes(matchType))
					{
						multiplier = this.Multiplier(strength);
					}
				});
			}
		}
		return multiplier;
	}
}
