/*
 * Carries one item into a target inventory. CanExecute requires the item to exist as a world actor
 * that no other character has reserved or is carrying, and a reachable target. Each tick, the
 * command completes if the item is in the target inventory and blocks if it went to another
 * inventory or left the world. Otherwise, it picks the item up through a child PickUpActorCommand,
 * walks to the target and runs DepositItemVerb. Unassigned drops the item if this character is
 * still carrying it.
 */
using UnityEngine;


public class DepositItemCommand : Command {
	InventoryFacet target;
	Item item;
	string skill;
	
	public DepositItemCommand( Actor owner, InventoryFacet target, Item item, string skill ) : base( owner ) {
		this.target = target;
		this.item = item;
		this.skill = skill;
	}

	public DepositItemCommand(OctSaveInitializer initializer) : base(initializer) {
	}

	public override string ToString() {
		return "Depositing " + item.GetName();
	}

	public override bool CanExecute(CommandCharacterFacet forExecutor, OctScriptContext castingContext = null, Command parent = null, bool micro = false) {
		if (!base.CanExecute(forExecutor, castingContext, parent, micro)) {
			return false;
		}
		if (item.inActor == null) {
			BlockedFor(forExecutor, COMMAND_BLOCKED_UNAVAILABLE);
			return false;
		}
		if (item.inActor.reservedBy != null && item.inActor.reservedBy != forExecutor.character) {
			BlockedFor(forExecutor, COMMAND_BLOCKED_RESERVED, "Reserved by " + item.inActor.reservedBy.GetName());
			return false;
		}
		if (item.inActor.attachedTo != null && item.inActor.attachedTo != forExecutor.character) {
			BlockedFor(forExecutor, COMMAND_BLOCKED_CARRIED, "Carried by " + item.inActor.attachedTo.GetName());
			return false;
		}
		if (!target.actor.CanPathTo(forExecutor.actor)) {
			BlockedFor(forExecutor, COMMAND_BLOCKED_UNREACHABLE);
			return false;
		}
		return true;
	}
	
	protected override void Unassigned(CommandCharacterFacet from) {
		// Dropping on unassignment keeps the item from staying on a character that has left the
		// job.
		if ( from.character.carrying.Contains( item.inActor ) ) {
			from.character.Drop( item.inActor );
		}
		base.Unassigned(from);
	}

	public override bool Valid() {
		if (!base.Valid()) {
			return false;
		}
		if (item == null) {
			return false;
		}
		if (item.destroyed) {
			return false;
		}
		if (target == null) {
			return false;
		}
		if (target.destroyed) {
			return false;
		}
		return true;
	}

	public override void Tick(float dt) {
		base.Tick(dt);
		var forCharacter = (Character)executor.actor;
		InventoryFacet itemInventory;
		// Inventory placement is checked first, because a deposited item ends the command whether
		// or not it still has a world actor.
		if ((itemInventory = item.inInventory) != null) {
			if (itemInventory.actor == target.actor) {
				Complete();
			} else {
				Blocked();
			}
			return;
		}
		if (item.inActor == null) {
			Blocked();
			return;
		}
		if (bodyVerb != null) {
			if (bodyVerb.complete) {
				bodyVerb = null;
			} else if (bodyVerb.interrupted) {
				bodyVerb = null;
			} else if (bodyVerb.failed) {
				if (bodyVerb is GotoVerb) {
					Blocked(Command.COMMAND_BLOCKED_PATH_FAILED);
					return;
				} else {
					bodyVerb = null;
				}
			}
		}
		if (bodyVerb == null) {
			// The pickup child uses RelevantSkill(), while the walk below uses the skill given to
			// the constructor.
			if (item.inActor.attachedTo != executor.character) {
				if (!AttemptExecuteChild(new PickUpActorCommand(executor.character, item.inActor, RelevantSkill()))) {
					Blocked();
					return;
				}
			} else {
				if (target.actor.GetPathingTargetDistance(forCharacter) > 0.25f) {
					// The walk aims at the target's tile position; the deposit starts at distance
					// 0.25 or less.
					AttemptTransitionToVerb(new GotoVerb(target.actor, target.actor.tilePos, true, skill));
				} else {
					AttemptTransitionToVerb(new DepositItemVerb(target, item));
				}
			}
		}
	}
}
