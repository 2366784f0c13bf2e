/*
 * Defines a want for equipment that fits one equipment slot. Weight, prestige range and matching
 * are each keyed on that slot, and only item belongings count.
 */
using System.Collections.Generic;

public class EquipmentWantType : WantType {
	// equipment slot
	public string equipmentSlot { get; private set; }

	public EquipmentWantType(OctDatGlobalInitializer initializer) : base(initializer) {
	}

	/// <summary>
	/// Each item in this slot scales the weight: by 0.1 if it already serves a want, by 0.5
	/// otherwise. For example, two free items give base × 0.25.
	/// </summary>
	public override float WeighWant(CharacterWantsFacet wants, Dictionary<WantType, float> weights) {
		float weight = base.WeighWant(wants, weights);
		// if there's a belonging meeting the want's slot then the weight is lower.
		foreach (BelongingFacet belonging in wants.character.belongings.belongings) {
			ItemBelongingFacet itemBelonging;
			if ((itemBelonging = (belonging as ItemBelongingFacet)) != null && itemBelonging.item.type.definition.equipmentSlot == this.equipmentSlot) {
				if (itemBelonging.want != null) {
					// means our current belongings already do this job
					weight *= 0.1f;
				} else {
					// means we already have an item there.
					weight *= 0.5f;
				}
			}
		}
		return weight;
	}

	/// <summary>
	/// Covers every instanced item type in this slot that has a Value stat, as valuation × stat
	/// min/max rounded. For example, valuation 1.5 with a stat range of 10–40 gives 15–60. With no
	/// match, max stays int.MinValue and the method returns false.
	/// </summary>
	public override bool CalculatePrestigeRange(CharacterWantsFacet forWants, out int min, out int max) {
		min = int.MaxValue;
		max = int.MinValue;
		foreach (IItemType iItemType in Manager<ItemManager>.Instance.types) {
			InstancedItemType itemType;
			if ((itemType = iItemType as InstancedItemType) != null && itemType.equipmentSlot == this.equipmentSlot) {
				InstancedItemStat valueStat;
				System.Nullable<InstancedItemStat> valueStatOpt = itemType.GetStat("Value");
				valueStat = valueStatOpt.GetValueOrDefault();
				if (valueStatOpt != null) {
					float valuation = forWants.character.pawn.GetValuation(itemType, false);
					min = UnityEngine.Mathf.Min(min, UnityEngine.Mathf.RoundToInt(valuation * valueStat.min));
					max = UnityEngine.Mathf.Max(max, UnityEngine.Mathf.RoundToInt(valuation * valueStat.max));
				}
			}
		}
		return max > 0;
	}

	public override bool SatisfiesWant(BelongingFacet belonging, List<BelongingFacet> belongings) {
		ItemBelongingFacet itemBelonging;
		if ((itemBelonging = belonging as ItemBelongingFacet) != null) {
			if (itemBelonging.item.type.definition.equipmentSlot != this.equipmentSlot) {
				return false;
			}

			return base.SatisfiesWant(belonging, belongings);
		}
		return false;
	}
}
