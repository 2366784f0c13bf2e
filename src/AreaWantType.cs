/*
 * Narrows a sized want to area belongings: an area qualifies only with at least size outdoor home
 * tiles, after which the base checks apply. The prestige range is always zero, so it reports
 * false.
 */
using System.Collections.Generic;

public class AreaWantType : SizedWantType {
	public AreaWantType(OctDatGlobalInitializer initializer) : base(initializer) { }

	public override bool SatisfiesWant(BelongingFacet belonging, List<BelongingFacet> belongings) {
		if (belonging is AreaBelongingFacet areaB) {
			if (areaB.area.outdoorHomeTiles < this.size) {
				return false;
			}
			return base.SatisfiesWant(belonging, belongings);
		}
		
		return false;
	}

	public override bool CalculatePrestigeRange(CharacterWantsFacet forWants, out int min, out int max) {
		min = max = 0;
		return max > 0;
	}
}
