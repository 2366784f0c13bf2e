/*
 * Keeps an Armor stat modifier on the owning Character in step with the item's Armor stat while
 * the item is equipped. Equipped adds the modifier when the rounded stat is positive. Unequipped
 * removes it before the base call runs. StatsUpdated updates, creates or removes it as the stat
 * changes. statModifier is the handle that all three share.
 */
using UnityEngine;


public class ArmorInstancedItem : InstancedItem {
	public StatModifier statModifier { get; private set; }

	public ArmorInstancedItem(IItemType type, InstancedItemInitializer initializer) : base(type, initializer) {
	}

	public ArmorInstancedItem(OctSaveInitializer initializer) : base(initializer) {
	}

	public override void Equipped() {
		base.Equipped();

		Character character = inInventory.actor as Character;
		if(character != null) {
			// Rounds to the nearest integer, so a stat of 0.4 gives 0 and no modifier is added.
			int armor = Mathf.RoundToInt(GetStat("Armor"));
			if(armor > 0) {
				statModifier = character.stats.AddStatModifier("Armor", name, armor);
			}
		}
	}

	public override void Unequipped() {
		Character character = inInventory.actor as Character;
		// Only a modifier this item added is removed, and clearing the handle lets a later
		// Equipped or StatsUpdated add a fresh one.
		if(character != null && statModifier != null) {
			character.stats.RemoveStatModifier(statModifier);
			statModifier = null;
		}

		base.Unequipped();
	}

	public override void StatsUpdated() {
		base.StatsUpdated();

		if(inInventory != null) {
			Character character = inInventory.actor as Character;
			if(character != null) {
				int armor = Mathf.RoundToInt(GetStat("Armor"));
				if(armor > 0) {
					if(statModifier != null) {
						statModifier.SetModifier(armor);
					}
					else {
						statModifier = character.stats.AddStatModifier("Armor", name, armor);
					}
				}
				else {
					// A stat that falls to zero or below removes the modifier instead of setting
					// it to zero.
					if(statModifier != null) {
						character.stats.RemoveStatModifier(statModifier);
						statModifier = null;
					}
				}
			}
		}
	}
}
