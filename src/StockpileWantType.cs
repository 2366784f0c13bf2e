/*
 * Asks for a stockpile with at least size indoor tiles, weighted by how many loose items the
 * character owns.
 */
using System.Collections.Generic;

public class StockpileWantType : SizedWantType {
	
	public StockpileWantType(OctDatGlobalInitializer initializer) : base(initializer) {
	}
	
	public override void PostInit() {
		base.PostInit();
	}
	
	/// <summary>
	/// Counts unequipped items (equippedInSlot -1) and returns 0 without a room. For example, size
	/// 5 with 10 loose items gives base × 10/20 = base × 0.5.
	/// </summary>
	public override float WeighWant(CharacterWantsFacet wants, Dictionary<WantType, float> weights) {
		float weight = base.WeighWant(wants, weights);
		
		int count = 0;
		bool hasRoom = false;
		foreach (BelongingFacet belonging in wants.character.belongings.belongings) {
			ItemBelongingFacet itemBelonging;
			if ((itemBelonging = belonging as ItemBelongingFacet) != null) {
				if (itemBelonging.item.equippedInSlot == -1) {
					++count;
				}
			} else if ((belonging as RoomBelongingFacet) != null) {
				hasRoom = true;
			}
		}

		if (!hasRoom) {
			return 0;
		}

		return weight * ((float)count/(this.size*4));
	}
	
	public override bool SatisfiesWant(BelongingFacet belonging, List<BelongingFacet> belongings) {
		StockpileBelongingFacet propBelonging;
		if ((propBelonging = belonging as StockpileBelongingFacet) != null) {
			if (propBelonging.stockpile.indoorTiles < this.size) {
				return false;
			}

			return base.SatisfiesWant(belonging, belongings);
		}
		return false;
	}

	/// <summary>
	/// min and max match, both taken from the stockpile size.
	/// </summary>
	public override bool CalculatePrestigeRange(CharacterWantsFacet forWants, out int min, out int max) {
		min = StockpileBelongingFacet.SizeToPrestige(this.size);
		max = StockpileBelongingFacet.SizeToPrestige(this.size);
		return max > 0;
	}
}
