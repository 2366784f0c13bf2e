/*
 * Makes a character restrain or release another character, according to the restrain flag. Tick
 * completes once the target is gone, dead, off the map or already in the wanted state. Otherwise
 * it walks toward the target with GotoVerb until the target is within 0.75, then runs
 * RestrainCharacterVerb.
 */
using UnityEngine;

public class RestrainCharacterCommand : Command {
    private Character targetCharacter;
    public bool restrain {
        get;
        private set;
    }

    public override string RelevantSkill()
    {
        return "Guarding";
    }


    public RestrainCharacterCommand(Actor owner, Character targetCharacter, bool restrain) : base(owner) {
        this.targetCharacter = targetCharacter;
        this.restrain = restrain;
    }

    public RestrainCharacterCommand(OctSaveInitializer initializer) : base(initializer) {}

    public override string ToString() {
        if(restrain) {
            if(targetCharacter != null) {
                return "Restraining " + targetCharacter.GetName();
            } else {
                return "Restraining";
            }
        } else {
            if(targetCharacter != null) {
                return "Unrestraining " + targetCharacter.GetName();
            } else {
                return "Unrestraining";
            }
        }
    }

    public override void Tick(float dt)
    {
        base.Tick(dt);

        if(targetCharacter == null || targetCharacter.dead || targetCharacter.offMap) {
            Complete();
            return;
        }

        // Checked every tick, so the command also ends if something else changes the target's
        // state first.
        if(targetCharacter.GetRestrained() == restrain) {
            Complete();
            return;
        }

        if(bodyVerb != null) {
            if(bodyVerb.complete) {
                bodyVerb = null;
            } else if(bodyVerb.interrupted) {
                Blocked();
                return;
            } else if(bodyVerb.failed) {
                // Code 0 is used for a failed restrain verb, while a failed walk reports path
                // failure.
                Blocked(bodyVerb is GotoVerb ? COMMAND_BLOCKED_PATH_FAILED : 0);
                return;
            }
        }

        if(bodyVerb == null) {
            if(targetCharacter.GetPathingTargetDistance(executor.character) <= 0.75f) {
                AttemptTransitionToVerb(new RestrainCharacterVerb(targetCharacter, restrain));
            } else {
                // The walk trains Melee and uses a 0.5 range, which is inside the 0.75 needed to
                // start the restrain verb.
                AttemptTransitionToVerb(new GotoVerb(targetCharacter, targetCharacter.pos, true, "Melee", 0.5f));
            }
        }
    }
}
