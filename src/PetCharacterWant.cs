/*
 * Asks for a pet of one character type, picked at construction. A match needs a character
 * belonging of exactly that type.
 */
using System.Collections.Generic;

public class PetCharacterWant : FixedValueCharacterWant {
	public CharacterType petType { get; private set; }
	public PetCharacterWant(WantType type, CharacterWantsFacet wants, int prestige) : base(type, wants, prestige) {
		// Reservoir sampling over types with value > 0, each weighted (opinion + 1) × 10. The
		// first candidate is always taken, and each later one replaces it with probability
		// weight/total; opinion 0 gives 10 and opinion 1 gives 20.
		float totalWeight = 0;
		Manager<CharacterManager>.Instance.VisitCharacterTypes((CharacterType potType) => {
			if (potType.value > 0) {
				float weight = ((this.wants.character.pawn.GetOpinionValue(potType) + 1) * 10);
				// reservoir sampling
				totalWeight += weight;
				if (UnityEngine.Random.value * totalWeight <= weight) {
					this.petType = potType;
				}
			}
		});
	}

	public PetCharacterWant(OctSaveInitializer initializer) : base(initializer) {
	}

	/// <summary>
	/// This override adds the belonging to the list itself, so Evaluate's swap keeps it as the
	/// claimed belonging.
	/// </summary>
	protected override bool SatisfiesWant(BelongingFacet belonging, List<BelongingFacet> belongings) {
		CharacterBelongingFacet charBelonging;
		if ((charBelonging = belonging as CharacterBelongingFacet) != null && charBelonging.character.type == this.petType) {
			belongings.Add(belonging);
			return true;
		}
		return false;
	}

	public override string GetNotificationText() {
		return this.wants.character.GetName() + " wants a " + this.petType.name + " Pet";
	}

	public override string GetToastName() {
		return this.petType.name + " Pet";
	}
}
