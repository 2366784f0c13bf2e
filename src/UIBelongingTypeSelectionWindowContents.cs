/// <summary>
/// Window offering a fixed list of belonging categories. All calls onAllChosen; every other button
/// calls onTypeChosen with a facet type and, for gear, an equipment slot name. Each click then
/// destroys the window.
/// </summary>
public class UIBelongingTypeSelectionWindowContents : UIWindowContents {
	public System.Action onAllChosen = null;

	public System.Action<System.Type, string> onTypeChosen = null;

	void ClickedAll() {
		if (onAllChosen != null) onAllChosen.Invoke();
		Destroy(window.gameObject);
	}

	/// <summary>
	/// slot stays null for whole-type buttons. Both callbacks are optional, and the window closes
	/// even when none is set.
	/// </summary>
	void ClickedType(System.Type type, string slot = null) {
		if (onTypeChosen != null) onTypeChosen.Invoke(type, slot);
		Destroy(window.gameObject);
	}

	protected override void Start() {
		base.Start();

		// All has its own callback instead of passing a null type to onTypeChosen.
		Manager<UIManager>.Instance.AddButton(window, "All", ClickedAll).SetWidth(150);

		Manager<UIManager>.Instance.AddButton(window, "Items", () => ClickedType(typeof(ItemBelongingFacet))).SetWidth(150);
		// Every gear button passes ItemBelongingFacet; only the slot string, such as "Primary" or
		// "Outer", tells them apart for the receiver.
		Manager<UIManager>.Instance.AddButton(window, "Gear: Primary", () => ClickedType(typeof(ItemBelongingFacet), "Primary")).SetWidth(150);
		Manager<UIManager>.Instance.AddButton(window, "Gear: Secondary", () => ClickedType(typeof(ItemBelongingFacet), "Secondary")).SetWidth(150);
		Manager<UIManager>.Instance.AddButton(window, "Gear: Caps", () => ClickedType(typeof(ItemBelongingFacet), "Cap")).SetWidth(150);
		Manager<UIManager>.Instance.AddButton(window, "Gear: Upper", () => ClickedType(typeof(ItemBelongingFacet), "Upper")).SetWidth(150);
		Manager<UIManager>.Instance.AddButton(window, "Gear: Lower", () => ClickedType(typeof(ItemBelongingFacet), "Lower")).SetWidth(150);
		Manager<UIManager>.Instance.AddButton(window, "Gear: Hands", () => ClickedType(typeof(ItemBelongingFacet), "Hands")).SetWidth(150);
		Manager<UIManager>.Instance.AddButton(window, "Gear: Feet", () => ClickedType(typeof(ItemBelongingFacet), "Feet")).SetWidth(150);
		Manager<UIManager>.Instance.AddButton(window, "Gear: Outer", () => ClickedType(typeof(ItemBelongingFacet), "Outer")).SetWidth(150);
		// Props, rooms, buildings and animals map to their own facet types with no slot.
		Manager<UIManager>.Instance.AddButton(window, "Props", () => ClickedType(typeof(PropBelongingFacet))).SetWidth(150);
		Manager<UIManager>.Instance.AddButton(window, "Rooms", () => ClickedType(typeof(RoomBelongingFacet))).SetWidth(150);
		Manager<UIManager>.Instance.AddButton(window, "Buildings", () => ClickedType(typeof(BuildingBelongingFacet))).SetWidth(150);
		Manager<UIManager>.Instance.AddButton(window, "Animals", () => ClickedType(typeof(CharacterBelongingFacet))).SetWidth(150);
	}
}
