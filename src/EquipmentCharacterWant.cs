/// <summary>
/// Adds no behaviour of its own; both constructors pass straight through to CharacterWant.
/// </summary>
public class EquipmentCharacterWant : CharacterWant {
	public EquipmentCharacterWant(WantType type, CharacterWantsFacet wants, int prestige) : base(type, wants, prestige) {
	}
	
	public EquipmentCharacterWant(OctSaveInitializer initializer) : base(initializer) {
	}
}
