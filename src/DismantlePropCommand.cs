/*
 * Has a character dismantle a prop. It can run when the prop is reachable and the character has a
 * primary weapon with a "Damage" stat. The command completes once the prop is gone or reports its
 * build as not started. Each tick walks within 0.25 of the prop and starts DismantlePropVerb with
 * the Building skill.
 */
using UnityEngine;


public class DismantlePropCommand : Command {
	PropActor target;
	
	public override string RelevantSkill() {
		return "Building";
	}

	public DismantlePropCommand(OctSaveInitializer initializer) : base(initializer) {
	}

	public DismantlePropCommand(Actor owner, PropActor target) : base(owner) {
		this.target = target;
	}

	public override void VisitFuturePathTargets(CommandCharacterFacet forExecutor, System.Action<Vector3> visitor) {
		visitor(target.pos);
	}

	public override string ToString() {
		if (target != null) {
			return "Dismantling " + target.GetName();
		}
		return "Dismantling Prop";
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
		return true;
	}

	public override void Tick(float dt) {
		base.Tick(dt);
		var forCharacter = (Character)executor.actor;
		if (target == null || target.destroyed) {
			Complete();
			return;
		}
		// A prop whose build is not started counts as dismantled, so a never-started prop
		// completes at once.
		if (!target.buildStarted) {
			Complete();
			return;
		}
		// Completed or interrupted verbs are cleared and re-chosen below; a failed walk blocks
		// with a path failure, and other failures are retried.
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
			if (target.GetPathingTargetDistance(forCharacter) > 0.25f) {
				AttemptTransitionToVerb(new GotoVerb(target, target.pos, true, "Building"));
			} else {
				AttemptTransitionToVerb(new DismantlePropVerb(target, RelevantSkill()));
			}
		}
	}
}
