/*
 * A salvage component that yields the hide type generated for a corpse item's type, or null when
 * the item isn't a corpse or has no hide generated.
 */
using UnityEngine;

public class HideItemSalvageComponent : ItemSalvageComponent {
	public HideItemSalvageComponent(OctDatGlobalInitializer initializer) : base(initializer) {
	}

	public override IItemType ResolveType(Item item) {
		CorpseInstancedItemType corpseType = item.type as CorpseInstancedItemType;
		if(corpseType != null) {
			return corpseType.hideType;
		}

		return null;
	}
}
