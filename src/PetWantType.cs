/*
 * Weighs and prices pet wants across all character types.
 */
using System.Collections.Generic;

public class PetWantType : WantType {

	public PetWantType(OctDatGlobalInitializer initializer) : base(initializer) {
	}

	/// <summary>
	/// Desire is the highest opinion among valued types, floored at 0, divided by how many there
	/// are. For example, four types with a top opinion of 0.8 give base × 0.2.
	/// </summary>
	public override float WeighWant(CharacterWantsFacet wants, Dictionary<WantType, float> weights) {
		float desire = 0;
		int count = 0;
		Manager<CharacterManager>.Instance.VisitCharacterTypes((CharacterType type) => {
			if (type.value > 0) {
				float valuation = wants.character.pawn.GetOpinionValue(type);
				if (valuation > desire){
					desire = valuation;
				}
				++count;
			}
		});

		if (count > 0) {
			return base.WeighWant(wants, weights) * desire/count;
		}
		return 0;
	}
	
	/// <summary>
	/// Includes types with value 0 as well, which yield prestige 0 and can lower min.
	/// </summary>
	public override bool CalculatePrestigeRange(CharacterWantsFacet forWants, out int min, out int max) {
		int localMin = int.MaxValue, localMax = int.MinValue;
		Manager<CharacterManager>.Instance.VisitCharacterTypes((CharacterType type) => {
			int prestige = UnityEngine.Mathf.RoundToInt(type.value * forWants.character.pawn.GetValuation(type, false));
			localMin = UnityEngine.Mathf.Min(prestige, localMin);
			localMax = UnityEngine.Mathf.Max(prestige, localMax);
		});
		min = localMin;
		max = localMax;
		return max > 0;
	}
}
