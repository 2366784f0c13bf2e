/*
 * Has a character walk to a completed door that already has a barricade holder, then run the verb
 * that adds the barricade. CanExecute gates the job on reachability, an equipped Primary item with
 * a Damage stat and a finished door, and records a blocked code when a check fails. Tick completes
 * once a barricade exists; otherwise it drives a walk-then-act sequence of body verbs.
 */
using UnityEngine;

public class AddBarricadeCommand : Command {
	/// <summary>
	/// GetBlockedReason maps code 5000 to the incomplete-door text; other codes fall through to the
	/// base.
	/// </summary>
	public int ADD_BARRICADE_COMMAND_BLOCKED_INCOMPLETE = 5000;

    private DoorPropActor target;

    public override string RelevantSkill() {
        return "Building";
    }

    public AddBarricadeCommand(Actor owner, DoorPropActor target) : base(owner) {
        this.target = target;
    }

    public AddBarricadeCommand(OctSaveInitializer initializer) : base(initializer) {
    }

    public override void VisitFuturePathTargets(CommandCharacterFacet forExecutor, System.Action<Vector3> visitor)
    {
        visitor.Invoke(target.pos);
    }

    public override string ToString() {
        if(target != null) {
            return "Locking "+target.GetName();
        }
        return "Locking Door";
    }
    
	public override string GetBlockedReason(int code) {
		if(code == ADD_BARRICADE_COMMAND_BLOCKED_INCOMPLETE) {
			return "Door Incomplete";
		}
        return base.GetBlockedReason(code);
	}

    public override bool Valid() {
        if(!base.Valid()) return false;
        if(target == null) return false;
        if(target.destroyed) return false;
        // A door without a barricade holder cannot take a barricade, so the command is no longer
        // valid.
        if(target.barricadeHolder == null) return false;
        return true;
    }

    public override bool CanExecute(CommandCharacterFacet forExecutor, OctScriptContext castingContext = null, Command parent = null, bool micro = false) {
        if(!base.CanExecute(forExecutor, castingContext, parent, micro)) return false;

		if(!target.CanPathTo(forExecutor.actor, null)) {
            BlockedFor(forExecutor, COMMAND_BLOCKED_UNREACHABLE);
			return false;
		}

        InstancedItem weapon = forExecutor.character.inventory.GetEquipped("Primary") as InstancedItem;
        
		if(weapon == null) {
            BlockedFor(forExecutor, COMMAND_BLOCKED_REQUIRES_WEAPON);
			return false;
		}

		if(!weapon.HasStat("Damage")) {
            BlockedFor(forExecutor, COMMAND_BLOCKED_REQUIRES_WEAPON);
			return false;
		}

		if(!target.buildComplete) {
			BlockedFor(forExecutor, ADD_BARRICADE_COMMAND_BLOCKED_INCOMPLETE);
			return false;
		}
        
        return true;
    }

    public override void Tick(float dt) {
        base.Tick(dt);
        Character body = this.executor.actor as Character;

		// This check comes before verb handling, so the command completes even when the barricade
		// was added by someone else.
		if(target.barricade != null) {
			Complete();
			return;
		}

        // Finished or interrupted verbs are cleared so that a new one is chosen below. A failed
        // walk blocks the command, while any other failed verb is cleared and retried.
        if(bodyVerb != null) {
            if(bodyVerb.complete) {
                bodyVerb = null;
            }
            else if(bodyVerb.interrupted) {
                bodyVerb = null;
            }
            else if(bodyVerb.failed) {
                if(bodyVerb is GotoVerb) {
                    Blocked(COMMAND_BLOCKED_PATH_FAILED);
                    return;
                }
                else {
                    bodyVerb = null;
                }
            }
        }

        if(bodyVerb == null) {
			// Within 0.25 of the door's pathing target the barricade verb starts directly. Further
			// away, a GotoVerb to that radius comes first, and a later Tick starts the barricade
			// verb after the walk.
			if(target.GetPathingTargetDistance(body) > 0.25f) {
                AttemptTransitionToVerb(new GotoVerb(target, target.pos, true, "Building", 0.25f, null));
				return;
			}

			AttemptTransitionToVerb(new AddBarricadeVerb(target));
		}
	}
}
