/// <summary>
/// Food preference whose text is the strength word followed by the item type's name, or a
/// placeholder when the item type is null.
/// </summary>
public class FoodCharacterPreference : CharacterPreference {
	public IItemType itemType {
		get;
		private set;
	}

	public FoodCharacterPreference(OctSaveInitializer initializer) : base(initializer) {}
	public FoodCharacterPreference(CharacterPreferencesFacet preferences, IItemType itemType, float preference) : base(preferences, preference) {
		this.itemType = itemType;
	}

	public override string GetText() => PreferenceStrength() + (itemType != null ? itemType.GetName() : "MISSING ITEM TYPE");
}
