/*
 * Window for giving a set of belongings to a new owner. It offers an optional All button, an
 * optional faction button, and one button per living humanoid in the faction. Picking an owner
 * moves each belonging whose current owner does not refuse the transfer, then invokes the
 * callback, marks the selection dirty and closes the window.
 */
using System.Collections.Generic;

public class UIBelongingOwnerSelectionWindowContents : UIWindowContents {
	public bool includeAll = false;
	public bool includeKingdom = true;

	public Faction faction;

	public List<BelongingFacet> belongings = new List<BelongingFacet>();

	public BelongingOwnerSelectionCallback onInheritChosen = null;
	public BelongingOwnerSelectionCallback onAllChosen = null;
	public OwnerChosen onOwnerChosen = null;

	void ClickedAll() {
		if (onAllChosen != null) onAllChosen.Invoke();
		Manager<SelectionManager>.Instance.MarkSelectionDirty();
		Destroy(window.gameObject);
	}

	void ClickedOwner(BelongingsFacet owner) {
		foreach (BelongingFacet facet in belongings) {
			// A belonging whose owner refuses keeps its owner, and the rest are still moved.
			if (!facet.owner.RefuseTransfer(facet)) {
				facet.SetOwner(owner, BelongingFacet.OwnerChangeReason.General);
			}
		}
		if (onOwnerChosen != null) onOwnerChosen.Invoke(owner);
		Manager<SelectionManager>.Instance.MarkSelectionDirty();
		Destroy(window.gameObject);
	}

	/// <summary>
	/// faction, includeAll and includeKingdom must be set before Start, because the buttons are
	/// built only here.
	/// </summary>
	protected override void Start() {
		base.Start();

		if (includeAll) {
			Manager<UIManager>.Instance.AddButton(window, "All", ClickedAll).SetWidth(100);
		}
		if (includeKingdom) {
			Manager<UIManager>.Instance.AddButton(window, faction.GetName(), () => ClickedOwner(faction.belongings)).SetWidth(100);
		}

		foreach (Character character in faction.characters) {
			if (character.dead) continue;
			if (character.type.genus != CharacterType.Genus.Humanoid) continue;

			Manager<UIManager>.Instance.AddButton(window, character.GetName(), () => ClickedOwner(character.belongings)).SetWidth(100);
		}
	}
}
