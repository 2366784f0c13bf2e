/*
 * Base for commands that send a character to a fruit-bearing target and pick from it. CanExecute
 * rejects targets that are unreachable or have no fruit stage, using blocked codes that
 * GetBlockedReason turns into text. Tick walks the character to the target, then runs a pick verb.
 * The command completes once picking finishes, or when the target or its fruit is gone.
 */
using UnityEngine;

public abstract class PickFruitCommand : Command {
	/// <summary>
	/// Blocked code for a target that has no fruit stage; GetBlockedReason shows it as "No Fruit".
	/// </summary>
	public const int PICK_FRUIT_COMMAND_BLOCKED_NO_FRUIT = 5000;
	
	protected FruitFacet target { get; private set; }

	public PickFruitCommand(OctSaveInitializer initializer) : base(initializer) { }
	public PickFruitCommand(Actor owner, FruitFacet target) : base(owner) {
		this.target = target;
	}

	public override float GetHeuristic(CommandCharacterFacet forExecutor) {
		return (target.actor.pos - forExecutor.character.pos).magnitude;
	}

	public override void VisitFuturePathTargets(CommandCharacterFacet forExecutor, System.Action<UnityEngine.Vector3> visitor) {
		visitor(target.actor.pos);
	}

	public override bool Valid() {
		if (!base.Valid()) return false;
		if (target == null) return false;
		if (target.actor == null) return false;

		return true;
	}

	public override string GetBlockedReason(int code) {
		switch (code) {
			case PICK_FRUIT_COMMAND_BLOCKED_NO_FRUIT: return "No Fruit";
			default: return base.GetBlockedReason(code);
		}
	}

	public override bool CanExecute(CommandCharacterFacet forExecutor, OctScriptContext castingContext = null, Command parent = null, bool micro = false) {
		if (!base.CanExecute(forExecutor, castingContext, parent, micro))
			return false;
		if (!target.actor.CanPathTo(forExecutor.actor))  {
			BlockedFor(forExecutor, Command.COMMAND_BLOCKED_UNREACHABLE);
			return false;
		}

		if (target.stage == null) {
			BlockedFor(forExecutor, PICK_FRUIT_COMMAND_BLOCKED_NO_FRUIT);
			return false;
		}

		return true;
	}

	public override void Tick(float dt) {
		base.Tick(dt);

		// Fruit or a target vanishing mid-task ends the command as complete rather than blocked.
		if (target == null || target.destroyed) {
			Complete();
			return;
		}

		if (target.stage == null) {
			Complete();
			return;
		}

		if (this.bodyVerb != null) {
			if (this.bodyVerb.complete) {
				// A finished walk only clears the verb, so the branch below starts picking. A
				// finished pick completes the command.
				if (this.bodyVerb is GotoVerb) {
					this.bodyVerb = null;
				} else if (this.bodyVerb is PickFruitVerb) {
					Complete();
					return;
				}
			} else if (this.bodyVerb.interrupted) {
				this.Blocked();
				return;
			} else if (this.bodyVerb.failed) {
				// A failed walk reports the path-failed code. Any other failed verb blocks with
				// code 0.
				this.Blocked(this.bodyVerb is GotoVerb ? COMMAND_BLOCKED_PATH_FAILED : 0);
				return;
			}
		}

		if (this.bodyVerb == null) {
			// Within 0.25 of the pathing target it starts picking. Otherwise it walks there under
			// the Foraging label.
			if (target.actor.GetPathingTargetDistance(executor.actor) <= 0.25f) {
				AttemptTransitionToVerb(new PickFruitVerb(target));
			} else {
				AttemptTransitionToVerb(new GotoVerb(target.actor, target.actor.pos, true, "Foraging"));
			}
		}
	}
}
