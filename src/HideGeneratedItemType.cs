/*
 * A per-creature hide type generated from the generic hide type and bound to one corpse type,
 * which it links to itself on construction and again after load. Its icon colour and product check
 * both come from that corpse's character type.
 */
using UnityEngine;

public class HideGeneratedItemType : GeneratedItemType, ICorpseProduct {
	public CorpseInstancedItemType corpseType { get; private set; }

	public float importance = 0.75f;
	public float importanceRange;
	
	public HideGeneratedItemType(HideStackedItemType actual, CorpseInstancedItemType corpseType, string name, float importance, float importanceRange) : base(actual, name) {
		this.corpseType = corpseType;
		this.importance = importance;
		this.importanceRange = importanceRange;

		corpseType.hideType = this;
	}

	public HideGeneratedItemType(OctSaveInitializer initializer) : base(initializer) {
	}

	public override void PostLoad() {
		base.PostLoad();

		// The save constructor doesn't register with the corpse type, so the link is restored
		// here.
		corpseType.hideType = this;
	}

	public override bool IsSubject() {
		return true;
	}

	public override Color GetIconColor() {
		return corpseType.characterType.hideColor;
	}

	public bool IsProductOf(CharacterType characterType) {
		return corpseType.characterType == characterType;
	}

	public override float GetImportance(float opinionDot = 0) {
		// Maps opinionDot from -1..1 onto importance+range down to importance-range, and Lerp
		// clamps values outside that span. For example, importance 0.75 and range 0.25 give 1.0 at
		// -1, 0.75 at 0 and 0.5 at 1.
		return Mathf.Lerp(importance + importanceRange, importance - importanceRange, (opinionDot + 1f) * 0.5f );
	}
}
