/*
 * A corpse item that ties a dead Character to whatever holds the item. Putting it into an
 * inventory drops the character's items, cancels its butcher and loot commands and takes it off
 * the map. Putting it into an item actor puts the character back on the map, copies its rotation
 * and attaches it. Salvage records butchering once, and destroying the corpse notifies the
 * character.
 */
using UnityEngine;


public class CorpseItem : InstancedItem {
	/// <summary>
	/// Only the constructor taking a Character sets this, so corpses built from saves or
	/// initializers skip every character step below.
	/// </summary>
	public Character character { get; private set; } // Not saved
	public MoralInteractionInformation butcheredInfo { get; private set; }

	public CorpseInstancedItemType corpseType { get { return type.definition as CorpseInstancedItemType; } }

	public CorpseItem(
		IItemType type,
		InstancedItemInitializer initializer
	) : base(type, initializer) {
	}

	public CorpseItem(Character character, IItemType type, float quality) : base(type,
		new InstancedItemInitializer(quality, 1.0f)
	) {
		this.character = character;
	}

	public CorpseItem(OctSaveInitializer initializer) : base(initializer) {
	}

	protected override void Destroyed() {
		if(character != null) {
			character.CorpseDestroyed();
		}
		base.Destroyed();
	}

	public override bool CanStore() {
		if(!base.CanStore()) {
			return false;
		}

		// A corpse with no linked character, or whose character has a bury command, can't be
		// stored.
		return character != null && character.buryCommand == null;
	}

	public override void ProgressSalvage(Actor salvagor, Vector3 from, float progress, float yield) {
		base.ProgressSalvage(salvagor, from, progress, yield);

		// butcheredInfo serves as a once-only guard, so only the first salvagor that is a
		// Character with a pawn marks the pawn butchered.
		if(butcheredInfo == null && character != null && character.pawn != null) {
			Character salvagorChar = salvagor as Character;
			if(salvagorChar != null && salvagorChar.pawn != null) {
				character.pawn.Butchered(salvagorChar.pawn);
				butcheredInfo = character.pawn.butcheredInformation;
			}
		}
	}

	public override void SetInActor(ItemActor actor) {
		base.SetInActor(actor);

		if(actor != null && character != null) {
			if(character.offMap) {
				character.TryPlaceOnMap(actor.pos);
			}

			actor.SetRot(character.rot, false);
			actor.Attach(character);
		}
	}

	public override void SetInInventory(InventoryFacet inventory) {
		base.SetInInventory(inventory);

		if(inventory != null && character != null) {
			if(character.inventory != null) {
				character.inventory.DropAll(true, Log.Added, "looted");
			}

			if(character.butcherCommand != null) {
				character.butcherCommand.Cancel();
			}

			if(character.lootCommand != null) {
				character.lootCommand.Cancel();
			}

			character.SetOffMap();
		}
	}

	public override string GetName() {
		if(character != null && character.type.genus == CharacterType.Genus.Humanoid) {
			return character.GetName() + "'s Corpse";
		}

		return base.GetName();
	}
}
