/// <summary>
/// The prestige range is a single point: the value of count items times the pawn's valuation, and
/// it always succeeds.
/// </summary>
public class StackWantType : WantType {
	public StackedItemType type;
	public int count;
	public StackWantType(OctDatGlobalInitializer initializer) : base(initializer) {
	}

	public override bool CalculatePrestigeRange(CharacterWantsFacet forWants, out int min, out int max) {
		min = max = UnityEngine.Mathf.RoundToInt(
			this.type.GetValue(this.count) * forWants.character.pawn.GetValuation(this.type, false));
		return true;
	}
}
