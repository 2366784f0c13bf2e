/*
 * Matches building belongings whose building type is in the types list, after which the base want
 * checks apply, and issues building-type notifications naming the wanting character. The prestige
 * range comes only from the first listed type.
 */
using System.Collections.Generic;

public class BuildingWantType : WantType {
	public List<BuildingType> types = new List<BuildingType>();
	public BuildingWantType(OctDatGlobalInitializer initializer) : base(initializer) { }

	public override Notification GenerateNotification(CharacterWant want) {
		return new BuildingTypeNotification(want.GetNotificationText(), want.wants.character);
	}

	public override bool SatisfiesWant(BelongingFacet belonging, List<BelongingFacet> belongings) {
		if (belonging is BuildingBelongingFacet buildingBelonging) {
			if (!this.types.Contains(buildingBelonging.building.type)) {
				return false;
			}
			return base.SatisfiesWant(belonging, belongings);
		}
		return false;
	}

	public override bool CalculatePrestigeRange(CharacterWantsFacet forWants, out int min, out int max) {
		// With an empty list, min and max stay at the int extremes, so the method returns false.
		min = int.MaxValue;
		max = int.MinValue;

		if (this.types.Count > 0) {
			this.types[0].GetValueRange(out min, out max);
		}

		return max > 0;
	}
}
