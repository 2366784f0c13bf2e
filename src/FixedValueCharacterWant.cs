// a character want the value of which does not fluctuate
public class FixedValueCharacterWant : CharacterWant {
	public FixedValueCharacterWant(WantType type, CharacterWantsFacet wants, int prestige) : base(type, wants, prestige) {
	}

	public FixedValueCharacterWant(OctSaveInitializer initializer) : base(initializer) {
	}
	
	// this is the single-line version used in the to-do list
	// possibly used in the toast as well
	public override string GetNotificationText() {
		return this.wants.character.GetName() + " wants a " + this.type.name;
	}
	
	// result used in the toast popup.
	public override string GetToastName() {
		return this.type.GetShortName();
	}
}
