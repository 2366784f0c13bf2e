/*
 * Sends a character to reserve, reach and pick up a target actor, optionally into a given item
 * stack. CanExecute rejects targets that another actor has reserved or that are unreachable.
 * Assigned takes the reservation and Unassigned releases it, both passing
 * BlockToCancelReservation. Tick walks to the target, then runs the pick-up verb. It completes
 * when that verb finishes and cancels if the target is destroyed or the pick-up fails.
 */
using UnityEngine;

public class PickUpActorCommand : Command {
	public Actor target { get; private set; }

	public ItemActor intoStack { get; private set; }

	private string skill;

	public override string RelevantSkill() { return skill; }

	public PickUpActorCommand(Actor owner, Actor target, string skill, ItemActor intoStack = null) : base(owner) {
		this.target = target;
		this.skill = skill;
		this.intoStack = intoStack;
	}

	public PickUpActorCommand(OctSaveInitializer initializer) : base(initializer) { }

	public override void VisitFuturePathTargets(CommandCharacterFacet forExecutor, System.Action<Vector3> visitor) {
		visitor(target.pos);
	}

	public override string ToString() {
		if (target != null) return "Picking up " + target.GetName();
		return "Picking something up";
	}

	public override bool CanExecute(CommandCharacterFacet forExecutor, OctScriptContext castingContext = null, Command parent = null, bool micro = false) {
		if (!base.CanExecute(forExecutor, castingContext, parent, micro)) return false;

		// A target reserved by this same executor passes, so the check does not block the
		// executor's own reservation.
		if (target.reservedBy != forExecutor.actor && target.reservedBy != null) {
			BlockedFor(forExecutor, Command.COMMAND_BLOCKED_RESERVED, "Reserved by " + target.reservedBy.GetName());
			return false;
		}

		if (!target.CanPathTo(forExecutor.actor))  {
			BlockedFor(forExecutor, Command.COMMAND_BLOCKED_UNREACHABLE);
			return false;
		}

		return true;
	}

	private bool reserved;

	protected override bool Assigned(OctScriptContext castingContext) {
		if (!base.Assigned(castingContext)) return false;
		// Assignment returns false when the target cannot be reserved.
		if (!this.executor.actor.TryReserve(this.target, this.BlockToCancelReservation)) return false;
		
		return true;
	}

	protected override void Unassigned(CommandCharacterFacet fromExecutor) {
		fromExecutor.actor.ReleaseIfReserved(this.target, this.BlockToCancelReservation);

		base.Unassigned(fromExecutor);
	}

	public override void Tick(float dt) {
		base.Tick(dt);

		Character executee = (Character) executor.actor;
		
		if (this.target == null || this.target.destroyed) {
			this.Cancel();
			return;
		}

		if (this.bodyVerb != null) {
			if (this.bodyVerb.complete) {
				if (this.bodyVerb is PickUpActorVerb) {
					this.Complete();
					return;
				} else {
					this.bodyVerb = null;
				}
			} else if (this.bodyVerb.interrupted) {
				// An interrupted verb is just dropped, so the code below retries from the current
				// distance in the same tick.
				this.bodyVerb = null;
			} else if (this.bodyVerb.failed) {
				if (this.bodyVerb is GotoVerb) {
					this.Blocked(COMMAND_BLOCKED_PATH_FAILED);
					return;
				} else {
					this.Cancel();
					return;
				}
			}
		}

		if (this.bodyVerb == null) {
			// Characters are picked up from within 0.5 and other actors from within 0.25. The same
			// distance is passed to GotoVerb.
			float pickupDist = target is Character ? 0.5f : 0.25f;
			if (this.target.GetPathingTargetDistance(executee) < pickupDist) {
				this.AttemptTransitionToVerb(new PickUpActorVerb(target, intoStack));
			} else {
				this.AttemptTransitionToVerb(new GotoVerb(this.target, this.target.pos, true, skill, pickupDist));
			}
			return;
		}
	}
}
