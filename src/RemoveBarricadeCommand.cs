/*
 * Drives a character to a door to strip its barricade. Valid requires the door to exist, be intact
 * and hold both a barricade holder and a barricade. CanExecute screens a given executor. Tick
 * walks the character to the door with GotoVerb and then hands the work to RemoveBarricadeVerb,
 * keeping at most one body verb active at a time.
 */
using UnityEngine;

public class RemoveBarricadeCommand : Command {
    /// <summary>
    /// Block code used when the door's build is unfinished. GetBlockedReason turns it into its own
    /// text and passes every other code to the base class.
    /// </summary>
    public int REMOVE_BARRICADE_COMMAND_BLOCKED_INCOMPLETE = 5000;
    public override string RelevantSkill()
    {
        return "Building";
    }

    private DoorPropActor target;

    public RemoveBarricadeCommand(Actor owner, DoorPropActor target) : base(owner) {
        this.target = target;
    }

    public RemoveBarricadeCommand(OctSaveInitializer initializer) : base(initializer) {}

    public override void VisitFuturePathTargets(CommandCharacterFacet forExecutor, System.Action<Vector3> visitor)
    {
        visitor(target.pos);
    }

    public override string ToString() {
        if(target != null) {
            return "Unlocking " + target.GetName();
        } else {
            return "Unlocking door";
        }
    }

    public override string GetBlockedReason(int code) {
        if(code == REMOVE_BARRICADE_COMMAND_BLOCKED_INCOMPLETE) {
            return "Door Incomplete";
        }
        return base.GetBlockedReason(code);
    }

    public override bool Valid() {
        if(!base.Valid()) {
            return false;
        }

        if(target == null) {
            return false;
        }

        if(target.destroyed) {
            return false;
        }

        if(target.barricadeHolder == null) {
            return false;
        }
        if(target.barricade == null) {
            return false;
        }


        return true;
    }

    /// <summary>
    /// Checks run in order, and the first failure records its code for this executor: reachable
    /// door, then a Primary item with a Damage stat, then a finished build. An equipped item
    /// without Damage blocks exactly like having nothing equipped.
    /// </summary>
    public override bool CanExecute(CommandCharacterFacet forExecutor, OctScriptContext castingContext = null, Command parent = null, bool micro = false) {
        if(!base.CanExecute(forExecutor, castingContext, parent, micro)) {
            return false;
        }

        if(!target.CanPathTo(forExecutor.actor)) {
            BlockedFor(forExecutor, COMMAND_BLOCKED_UNREACHABLE);
            return false;
        }

        InstancedItem weapon = forExecutor.character.inventory.GetEquipped("Primary") as InstancedItem;
        if(weapon == null || !weapon.HasStat("Damage")) {
            BlockedFor(forExecutor, COMMAND_BLOCKED_REQUIRES_WEAPON);
            return false;
        }

        if(!target.buildComplete) {
            BlockedFor(forExecutor, REMOVE_BARRICADE_COMMAND_BLOCKED_INCOMPLETE);
            return false;
        }

        return true;
    }

    public override void Tick(float dt)
    {
        base.Tick(dt);

        Character me = (Character)executor.actor;

        // A missing or destroyed door ends the job as complete rather than blocked.
        if(target == null || target.destroyed) {
            Complete();
            return;
        }

        if(bodyVerb != null){
            if(bodyVerb.complete){
                bodyVerb = null;
            } else if(bodyVerb.interrupted){
                bodyVerb = null;
            } else if(bodyVerb.failed){
                // Only a failed walk blocks the command. Any other failed verb is cleared and
                // reissued on this same tick.
                if(bodyVerb is GotoVerb) {
                    Blocked(COMMAND_BLOCKED_PATH_FAILED);
                    return;
                }
                bodyVerb = null;
            }
        }

        if(bodyVerb == null){
            //not close enough for interaction
            if(target.GetPathingTargetDistance(me) > 0.25f) {

                // Return here so the removal verb is chosen only on a later tick, once the walk
                // has finished within 0.25.
                AttemptTransitionToVerb(new GotoVerb(target, target.pos, true, "Building"));
                return;
            }

            AttemptTransitionToVerb(new RemoveBarricadeVerb(target));
        }
    }
}
