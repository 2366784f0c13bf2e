/*
 * Totals the nutrition of food the player faction can use and shows how long it would last split
 * across the player kingdom's members, followed by one line per source. A counted category with no
 * counted ancestor becomes one source averaging its types. A counted concrete item whose category
 * chain has no counted category becomes its own source. Sources are sorted by total nutrition,
 * largest first. No parameters are needed; Start gathers everything.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class FoodRemainingTooltipWindowContents : UIWindowContents
{
	private List<FoodSource> sources = new List<FoodSource>();
	
	protected override void Start()
    {
		var kingdom = Manager<FactionManager>.Instance.playerFaction;
		
		if (kingdom == null)
			return;
		
		float totalFood = 0;
		
		foreach (var category in Manager<ItemManager>.Instance.categories)
		{
			if (category.showCount)
			{
				// Skips categories under a counted ancestor so their items are not listed twice.
				bool anyParents = false;
				
				var checkCategory = category.parent;
				
				while (checkCategory != null)
				{
					if (checkCategory.showCount)
					{
						anyParents = true;
						break;
					}
					
					checkCategory = checkCategory.parent;
				}
				
				if (!anyParents)
				{
					var src = new FoodSource();
					src.filter = category;
					
					// childTypes are used only when the category lists no direct types.
					if (category.types.Count > 0)
					{
						foreach (var type in category.types)
						{
							if (type is INutrition nu && nu.NutritionPer() > 0 && kingdom.AnyTitleAllowed(type))
							{
								// Nutrition is weighted by each matching type's count and averaged
								// below, and count sums every matching type. Mixed per-item values
								// within one category are shown as a single rate.
								int typeCount = kingdom.GetAvailableItemCountByFilter(type);
								src.nutrition += nu.NutritionPer() * typeCount;
								src.count += typeCount;
							}
						}
					}
					else if (category.childTypes.Count > 0)
					{
						foreach (var type in category.childTypes)
						{
							if (type is INutrition nu && nu.NutritionPer() > 0 && kingdom.AnyTitleAllowed(type))
							{
								int typeCount = kingdom.GetAvailableItemCountByFilter(type);
								src.nutrition += nu.NutritionPer() * typeCount;
								src.count += typeCount;
							}
						}
					}
					
					if (src.count > 0)
					{
						// Example: 3 items at 2 and 1 item at 6 give nutrition 12 and count 4, so
						// the average is 3 and totalFood gains 3 × 4 = 12.
						src.nutrition /= src.count;
						totalFood += src.nutrition * src.count;
						sources.Add(src);
					}
				}
			}
		}
		
		foreach (var item in Manager<ItemManager>.Instance.types)
		{
			if (item.IsConcrete() && item.definition.showCount)
			{
				bool anyParents = false;
				
				var checkCategory = item.definition.category;
				
				// Same ancestor check as for categories: an item under any counted category is
				// already inside that category's source.
				while (checkCategory != null)
				{
					if (checkCategory.showCount)
					{
						anyParents = true;
						break;
					}
					
					checkCategory = checkCategory.parent;
				}
				
				if (!anyParents)
				{
					if (item.definition is INutrition nu)
					{
						float nut = nu.NutritionPer();
						
						if (nut > 0 && kingdom.AnyTitleAllowed(item))
						{
							int count = kingdom.GetAvailableItemCountByFilter(item);
							
							if (count > 0)
							{
								var src = new FoodSource();
								src.filter = item;
								src.nutrition = nut;
								src.count = count;
								
								totalFood += src.nutrition * src.count;
								sources.Add(src);
							}
						}
					}
				}
			}
		}
		
		// Sorts by nutrition × count descending, matching the per-line totals printed below.
		sources.Sort((FoodSource a, FoodSource b) => { return (b.nutrition * b.count).CompareTo(a.nutrition * a.count); });
		
		int kingdomMembers = Manager<KingdomManager>.Instance.playerKingdom.members.Count;
		
		// Per-member nutrition is scaled by 24 × 60 and added to the current time: 120n over 4
		// members gives 30, so the end time is now + 43200.
		Manager<UIManager>.Instance.AddLabel(window, "Food Remaining: " + Mathf.RoundToInt(totalFood) + "n / " + kingdomMembers + " = "
			+ Manager<TimeManager>.Instance.TimeUntil(Manager<TimeManager>.Instance.seconds + 24 * 60f * (totalFood / kingdomMembers)))
			.SetFontColor(ManagerBehavior.Instance.titleTextColor).SetFontStyle(TMPro.FontStyles.Bold).SetFontSize(16f)
			.SizeHeightToContent().SizeWidthToContent();
		
		foreach (var src in sources)
		{
			Manager<UIManager>.Instance.AddLabel(window, src.filter.GetName() + ": " + src.count
				+ " @ " + src.nutrition.ToString("0.###") + " = " + (src.count * src.nutrition).ToString("0.###") + "n")
				.SizeWidthToContent().SizeHeightToContent();
		}
    }
	
	public static void InstanceTooltip(UIWindowBehavior popup)
	{
		var tooltip = popup.InstanceContents<FoodRemainingTooltipWindowContents>();
	}
	
	/// <summary>
	/// One displayed line: the item or category, its average nutrition per item and its available
	/// count.
	/// </summary>
	private struct FoodSource
	{
		public IItemFilter filter;
		public float nutrition;
		public int count;
	}
}
