/*
 * Nursing command that walks its executor to a target character and applies a treat-wounds verb
 * until the target has no treatable injuries left. Each tick checks for completion first, then
 * handles the outcome of the current verb, and starts a new verb when none is running.
 */
using System;
using UnityEngine;

public class TreatWoundsCommand : Command {
	private Character targetCharacter;

	public override string RelevantSkill() {
		return "Nursing";
	}

	public TreatWoundsCommand(Actor owner, Character targetCharacter) : base(owner) {
		this.targetCharacter = targetCharacter;
	}

	public TreatWoundsCommand(OctSaveInitializer initializer) : base(initializer) { }
	
	public override void VisitFuturePathTargets(CommandCharacterFacet forExecutor, System.Action<Vector3> visitor) {
		visitor(targetCharacter.pos);
	}
	public override string ToString() {
		if(this.targetCharacter != null) {
			return "Treating " + this.targetCharacter.GetName() + "'s Wounds";
		}
		return "Treating Wounds";
	}

	public override float GetPriority(CommandCharacterFacet forExecutor) {
		// Fixed priority of -20, whatever the executor.
		return -20f;
	}

	public override bool CanExecute(CommandCharacterFacet forExecutor, OctScriptContext castingContext = null, Command parent = null, bool micro = false) {
		if(!base.CanExecute(forExecutor, castingContext, parent, micro)) {
			return false;
		}

		return true;
	}

	public override void Tick(float dt) {
		base.Tick(dt);

		// Completion is checked before verb handling, so finished treatment ends the command even
		// while a verb is running.
		if(this.targetCharacter.TreatableInjuryCount() == 0) {
			this.Complete();
			return;
		}
			
		if(this.bodyVerb != null) {
			if(this.bodyVerb.complete) {
				this.bodyVerb = null;
			}
			else if(this.bodyVerb.interrupted) {
				// Interrupted or failed verbs block the command instead of being retried. A failed
				// walk reports the path-failure code.
				this.Blocked();
				return;
			}
			else if(this.bodyVerb.failed) {				
				if(this.bodyVerb is GotoVerb) {
					this.Blocked(COMMAND_BLOCKED_PATH_FAILED);
				}
				else {
					this.Blocked();
				}
				return;
			}
		}
		
		if(this.bodyVerb == null) {
			// Within 0.5 of the target the treatment verb starts. Otherwise a walk verb heads
			// there with the same 0.5 tolerance.
			if(this.targetCharacter.GetPathingTargetDistance(this.executor.character) <= 0.5f) {
				this.AttemptTransitionToVerb(new TreatWoundsVerb(this.targetCharacter));
			}
            else {
			    this.AttemptTransitionToVerb(new GotoVerb(this.targetCharacter, this.targetCharacter.pos, true, this.RelevantSkill(), 0.5f));
            }
		}
	}
}
