/*
 * An item type for a creature's corpse, linking its character type to raw and cooked meat, hide,
 * leather and the butchering workbench. Hide and leather types are created per game: ResetGame
 * clears them, and NewGame builds new ones whose constructors write themselves back into hideType
 * and leatherType. VisitRelatedTypes passes all four product types to the visitor, even ones that
 * are still null.
 */
using UnityEngine;


public class CorpseInstancedItemType : InstancedItemType {
	public CharacterType characterType;
	public StackedItemType rawMeatType;
	public StackedItemType cookedMeatType;

	public HideGeneratedItemType hideType;
	public LeatherGeneratedItemType leatherType;

	public WorkbenchPropType butcherAt;

	public CorpseInstancedItemType(OctDatGlobalInitializer initializer) : base(initializer) {
	}

	public override void ResetGame() {
		base.ResetGame();

		// Cleared so one game's generated types don't carry into the next; NewGame or the
		// generated types' PostLoad sets them again.
		hideType = null;
		leatherType = null;
	}

	public override void VisitRelatedTypes(System.Action<IItemType> visitor) {
		base.VisitRelatedTypes(visitor);

		visitor(rawMeatType);
		visitor(cookedMeatType);

		visitor(hideType);
		visitor(leatherType);
	}

	public override void NewGame() {
		base.NewGame();

		if(characterType != null) {
			//We have rawMeat, and cookedMeat pregenerated for each
			//We don't have hides or leathers, so we need to generate them if relevant

			if(characterType.hideName != null) {
				// The new object isn't kept here, because the HideGeneratedItemType constructor
				// assigns itself to this corpse type's hideType.
				new HideGeneratedItemType(Manager<ItemManager>.Instance.GetItemType("Hide") as HideStackedItemType, this, characterType.hideName, characterType.hideLeatherImportance, characterType.hideLeatherImportanceRange);
			}
			if(characterType.leatherName != null) {
				new LeatherGeneratedItemType(Manager<ItemManager>.Instance.GetItemType("Leather") as LeatherStackedItemType, this, characterType.leatherName, characterType.hideLeatherImportance, characterType.hideLeatherImportanceRange);
			}
		}
	}
}
