/*
 * Drives one character to crate a built prop. CanExecute requires, in order, a reachable prop, a
 * primary weapon with a "Damage" stat, a finished build and no reservation held by another
 * character. Assigned then reserves the prop, and Unassigned releases it. Each Tick walks the
 * character to within 0.25 of the prop and starts a crate verb, and the command completes once the
 * prop reports a crate.
 */
using UnityEngine;


public class CratePropCommand : Command {
	/// <summary>
	/// Block code for a prop whose build is not complete; GetBlockedReason turns it into
	/// "Construction Incomplete".
	/// </summary>
	public const int CRATE_COMMAND_BLOCKED_INCOMPLETE = 5000;

	PropActor target;
	bool carry;

	public override string RelevantSkill() {
		return "Building";
	}

	public CratePropCommand( Actor owner, PropActor target, bool carry ) : base( owner ) {
		this.target = target;
		this.carry = carry;
	}
	
	public CratePropCommand(OctSaveInitializer initializer) : base(initializer) {
	}

	public override void VisitFuturePathTargets(CommandCharacterFacet forExecutor, System.Action<Vector3> visitor) {
		visitor(target.pos);
	}

	public override string ToString() {
		return "Crating " + target.GetName();
	}

	public override ResearchEntry ResearchEntry() {
		return target.type.researchEntry;
	}

	protected override Actor ResearchAt() {
		return target;
	}

	public override bool Valid() {
		if (!base.Valid()) {
			return false;
		}
		if (target == null) {
			return false;
		}
		if (target.destroyed) {
			return false;
		}
		if (target.inCrate != null) {
			return false;
		}
		return true;
	}
	
	/// <summary>
	/// Callback registered with TryReserve and removed in Unassigned; if the reservation is taken
	/// away while a character is still executing, the command blocks.
	/// </summary>
	void ReservationCancelled(Actor actor) {
		if (executor != null) {
			Blocked();
		}
	}

	public override string GetBlockedReason(int code) {
		if (code == CRATE_COMMAND_BLOCKED_INCOMPLETE) {
			return "Construction Incomplete";
		}
		return base.GetBlockedReason(code);
	}

	public override bool CanExecute(CommandCharacterFacet forExecutor, OctScriptContext castingContext = null, Command parent = null, bool micro = false) {
		if (!base.CanExecute(forExecutor, castingContext, parent, micro)) {
			return false;
		}
		if (!target.CanPathTo(forExecutor.actor)) {
			BlockedFor(forExecutor, COMMAND_BLOCKED_UNREACHABLE);
			return false;
		}
		InstancedItem weapon = forExecutor.character.inventory.GetEquipped("Primary") as InstancedItem;
		if (weapon == null) {
			BlockedFor(forExecutor, COMMAND_BLOCKED_REQUIRES_WEAPON);
			return false;
		}
		if (!weapon.HasStat("Damage")) {
			BlockedFor(forExecutor, COMMAND_BLOCKED_REQUIRES_WEAPON);
			return false;
		}
		if (!target.buildComplete) {
			BlockedFor(forExecutor, CRATE_COMMAND_BLOCKED_INCOMPLETE);
			return false;
		}
		// A reservation held by this same character does not block, so a character that already
		// reserved the prop can re-check and keep it.
		if (target.reservedBy != null && target.reservedBy != forExecutor.character) {
			BlockedFor(forExecutor, COMMAND_BLOCKED_RESERVED, "Reserved by " + target.reservedBy.GetName());
			return false;
		}
		return true;
	}

	protected override bool Assigned(OctScriptContext castingContext) {
		if (!base.Assigned(castingContext)) {
			return false;
		}
		// If the reservation cannot be taken, assignment fails; passing ReservationCancelled means
		// a later loss of the reservation blocks the command.
		if (!executor.actor.TryReserve(target, ReservationCancelled)) {
			return false;
		}
		return true;
	}

	protected override void Unassigned(CommandCharacterFacet fromExecutor) {
		// Released with the same callback used when reserving, before base cleanup.
		fromExecutor.actor.ReleaseIfReserved(target, ReservationCancelled);
		base.Unassigned(fromExecutor);
	}

	public override void Tick(float dt) {
		base.Tick(dt);
		var forCharacter = (Character)executor.actor;
		if (target == null) {
			Cancel();
			return;
		}
		if (target.destroyed) {
			Cancel();
			return;
		}
		// A crated prop means the work is done, and this is checked before the build check so a
		// finished crate never reports as blocked.
		if (target.inCrate != null) {
			Complete();
			return;
		}
		if (!target.buildComplete) {
			Blocked(CRATE_COMMAND_BLOCKED_INCOMPLETE);
			return;
		}
		// Completed or interrupted verbs are cleared so the step below picks the next one; a
		// failed walk blocks with a path failure, while other failed verbs are simply retried.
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
			// Example: at distance 0.3 the character walks to the prop; at 0.2 it starts crating.
			if (target.GetPathingTargetDistance(forCharacter) > 0.25f) {
				AttemptTransitionToVerb(new GotoVerb(target, target.pos, true, "Building"));
			} else {
				AttemptTransitionToVerb(new CratePropVerb(target, carry));
			}
		}
	}
}
