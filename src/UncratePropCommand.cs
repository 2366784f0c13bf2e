/*
 * Building command that unpacks a crated prop at its placement spot. Each tick it first clears
 * obstacles: it dismantles placed props the target replaces, then, when the prop's type requires
 * it, cuts foliage or gathers terrain resources on the tile. After that it either delivers the
 * crate into the target's inventory or walks there and runs the uncrate verb. Executing needs a
 * reachable target, an equipped primary item with a Damage stat, and a crate actor not reserved by
 * another character. Destroying the command clears the two-way placement link.
 */
using System;
using UnityEngine;

public class UncratePropCommand : Command {
	/// <summary>
	/// Prop being uncrated. Its newPlacementFor record links it to the crate.
	/// </summary>
	protected PropActor target;

	public override string RelevantSkill() {
		return "Building";
	}

	public UncratePropCommand(Actor owner, PropActor target) : base(owner) {
		this.target = target;
	}

	public UncratePropCommand(OctSaveInitializer initializer) : base(initializer) { }
	
	public override void VisitFuturePathTargets(CommandCharacterFacet forExecutor, System.Action<Vector3> visitor) {
		visitor(target.pos);
	}

	public override string ToString() {
		return "Uncrating " + this.target.GetName();
	}

	public override ResearchEntry ResearchEntry() {
		return this.target.type.researchEntry;
	}

	protected override Actor ResearchAt() {
		return this.target;
	}

	protected bool CanComplete() {
		return true;
	}

	public override bool Valid() {
		if(!base.Valid()) {
			return false;
		}
		if(this.target == null) {
			return false;
		}
		if(this.target.destroyed) {
			return false;
		}
		// Validity fails once the placement record or its crate is gone, for example after Destroy
		// clears the link.
		if(this.target.newPlacementFor == null) {
			return false;
		}
		if(this.target.newPlacementFor.inCrate == null) {
			return false;
		}
		return true;
	}

	public override bool CanExecute(CommandCharacterFacet forExecutor, OctScriptContext castingContext = null, Command parent = null, bool micro = false) {
		if(!base.CanExecute(forExecutor, castingContext, parent, micro)) {
			return false;
		}
		if(!this.target.CanPathTo(forExecutor.actor, null)) {
			this.BlockedFor(forExecutor, COMMAND_BLOCKED_UNREACHABLE);
			return false;
		}
		// The Primary slot must hold an instanced item with a Damage stat; otherwise the command
		// is blocked for this executor with the weapon code.
		InstancedItem instancedItem = forExecutor.character.inventory.GetEquipped("Primary") as InstancedItem;
		if(instancedItem == null) {
			this.BlockedFor(forExecutor, COMMAND_BLOCKED_REQUIRES_WEAPON);
			return false;
		}
		if(!instancedItem.HasStat("Damage")) {
			this.BlockedFor(forExecutor, COMMAND_BLOCKED_REQUIRES_WEAPON);
			return false;
		}
		if(this.target.newPlacementFor.inCrate != null && this.target.newPlacementFor.inCrate.inActor != null) {
			// A crate actor reserved by the executor itself does not block.
			if(this.target.newPlacementFor.inCrate.inActor.reservedBy != null && this.target.newPlacementFor.inCrate.inActor.reservedBy != forExecutor.character) {
				this.BlockedFor(forExecutor, COMMAND_BLOCKED_RESERVED, "Reserved by " + this.target.newPlacementFor.inCrate.inActor.reservedBy.GetName());
				return false;
			}
		}
		return true;
	}

	protected override void Destroy() {
		// Both sides of the placement link are cleared, and only when the command has a faction.
		if(this.faction != null && this.target.newPlacementFor != null) {
			this.target.newPlacementFor.SetNewPlacement(null);
			this.target.SetNewPlacementFor(null);
		}
		base.Destroy();
	}

	public virtual bool IsComplete() {
		return this.target.buildComplete;
	}

	public override void Tick(float dt) {
		base.Tick(dt);

		Character character = (Character)this.executor.actor;

		if(this.bodyVerb != null) {
			if(this.bodyVerb.complete) {
				this.bodyVerb = null;
			}
			else if(this.bodyVerb.interrupted) {
				// Interrupted verbs and failed verbs other than walking are dropped, and the next
				// pass picks a new step. Only a failed walk blocks the command.
				this.bodyVerb = null;
			}
			else if(this.bodyVerb.failed) {
				if(this.bodyVerb is GotoVerb) {
					this.Blocked(COMMAND_BLOCKED_PATH_FAILED);
					return;
				}
				else {
					this.bodyVerb = null;
				}
			}
		}

		if(this.bodyVerb == null) {
			PropActor firstBlockingReplace;

			// Props the target replaces are dismantled first through a child command, returning
			// after each one is issued.
			if((firstBlockingReplace = target.FirstReplaces(PropState.PlacedStartedOrCompleted)) != null) {
				if(!this.AttemptExecuteChild(firstBlockingReplace.IssueDismantleCommand())) {
					this.Blocked();
				}
				return;
			}

			// Foliage is handled before gatherables. Each returns after issuing its child, so only
			// one obstacle is handled per pass.
			if(target.type.removeFoliage) {
				Foliage foliage = Manager<FoliageManager>.Instance.FoliageAt(target.tilePos);

				if(foliage != null) {
					Command cutCommand = foliage.GetOrIssueCutCommand();
					if(cutCommand != null) {
						if(!this.AttemptExecuteChild(cutCommand)) {
							this.Blocked();
						}
					}
					else {
						this.Blocked();
					}
					return;
				}

				TerrainGatherableActor gatherable = Manager<TerrainManager>.Instance.GatherableAt(target.tilePos);

				if(gatherable != null) {
					Command gatherCommand = gatherable.GetOrIssueGatherCommand();
					if(gatherCommand != null) {
						if(!this.AttemptExecuteChild(gatherCommand)) {
							this.Blocked();
						}
					}
					else {
						this.Blocked();
					}
					return;
				}
			}

			// If the crate is already in the prop's own inventory, the executor walks within 0.25
			// and uncrates. Otherwise the crate is deposited there first.
			if(target.newPlacementFor.inCrate.inInventory == target.inventory) {
				if(this.target.GetPathingTargetDistance(character) > 0.25f) {
					this.AttemptTransitionToVerb(new GotoVerb(this.target, this.target.pos, true, "Building", 0.25f));
				}
				else {
					this.AttemptTransitionToVerb(new UncratePropVerb(this.target));
				}
			}
			else {
				if(!this.AttemptExecuteChild(new DepositItemCommand(this.executor.character, this.target.inventory, this.target.newPlacementFor.inCrate, "Building"))) {
					this.Blocked();
				}
			}
		}
	}
}
