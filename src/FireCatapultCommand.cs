/*
 * Sends a character to a catapult and makes it fire. Valid needs a built, undestroyed catapult,
 * and CanExecute needs a path to it. Tick clears finished verbs and walks to the catapult until it
 * is within 0.25, then runs a FireCatapultVerb. A failed goto blocks the command.
 */
using UnityEngine;

public class FireCatapultCommand : Command {
	CatapultPropActor target;

	public FireCatapultCommand (Actor owner, CatapultPropActor target) : base(owner) {
		this.target = target;
	}

	public FireCatapultCommand (OctSaveInitializer initializer) : base(initializer) { }

	public override string RelevantSkill () {
		return "Guarding";
	}
	
	public override void VisitFuturePathTargets (CommandCharacterFacet forExecutor, System.Action<Vector3> visitor) {
		visitor(target.pos);
	}

	public override string ToString () {
		if (target != null) {
			return "Firing " + target.GetName();
		}
		return "Firing Catapult";
	}

	public override bool Valid () {
		if (!base.Valid()) {
			return false;
		}

		if (target == null) {
			return false;
		}
		if (target.destroyed) {
			return false;
		}

		if (!target.buildComplete) {
			return false;
		}

		return true;
	}

	public override bool CanExecute (CommandCharacterFacet forExecutor, OctScriptContext castingContext = null, Command parent = null, bool micro = false) {
		if (!base.CanExecute(forExecutor, castingContext, parent, micro)) {
			return false;
		}

		if (!target.CanPathTo(forExecutor.actor, null)) {
			BlockedFor(forExecutor, COMMAND_BLOCKED_UNREACHABLE);
			return false;
		}

		return true;
	}

	public override void Tick (float dt) {
		base.Tick(dt);

		if (bodyVerb != null) {
			if (bodyVerb.complete) {
				bodyVerb = null;
			} else if (bodyVerb.interrupted) {
				bodyVerb = null;
			} else if (bodyVerb.failed) {
				// Only a failed goto blocks the command; other failed verbs are cleared and
				// retried on the next pass.
				if (bodyVerb as GotoVerb != null) {
					Blocked(COMMAND_BLOCKED_PATH_FAILED);
					return;
				} else {
					bodyVerb = null;
				}
			}
		}

		if (bodyVerb == null) {
			if (target.GetPathingTargetDistance(executor.character) > 0.25f) {
				AttemptTransitionToVerb(new GotoVerb(target, target.pos, true, RelevantSkill()));
			} else {
				AttemptTransitionToVerb(new FireCatapultVerb(target));
			}
		}
	}
}
