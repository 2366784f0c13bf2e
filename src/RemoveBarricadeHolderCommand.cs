/// <summary>
/// Drives a character to a door to remove its barricade holder. Unlike the barricade command, Valid
/// needs only the holder to be present, so the door may have no barricade. CanExecute demands a
/// reachable door, an equipped Primary item with a Damage stat and a finished build. Tick
/// alternates between walking with GotoVerb and running RemoveBarricadeHolderVerb.
/// </summary>
public class RemoveBarricadeHolderCommand : Command {
    /// <summary>
    /// Block code for an unfinished door. It is the same number the barricade command uses, and
    /// each class maps it only inside its own GetBlockedReason.
    /// </summary>
    public int REMOVE_BARRICADE_HOLDER_COMMAND_BLOCKED_INCOMPLETE = 5000;

    public override string RelevantSkill()
    {
        return "Building";
    }
    private DoorPropActor target;

    public RemoveBarricadeHolderCommand(Actor owner, DoorPropActor target) : base(owner) {
        this.target = target;
    }

    public RemoveBarricadeHolderCommand(OctSaveInitializer initializer) : base(initializer) {}

    public override void VisitFuturePathTargets(CommandCharacterFacet forExecutor, System.Action<UnityEngine.Vector3> visitor)
    {
        visitor(target.pos);
    }

    public override string ToString() {
        if(target != null) {
            return "Removing Lock from " + target.GetName();
        } else {
            return "Removing Lock from Door";
        }
    }

    public override string GetBlockedReason(int code) {
        if(code == REMOVE_BARRICADE_HOLDER_COMMAND_BLOCKED_INCOMPLETE) {
            return "Door Incomplete";
        }
        return base.GetBlockedReason(code);
    }

    /// <summary>
    /// The holder is the only door part required, so a door that has lost its barricade still
    /// counts as a valid target.
    /// </summary>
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


        return true;
    }

    /// <summary>
    /// The first failing check wins and records its code for the executor. Base checks come first,
    /// then reachability, the weapon and the build state.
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
            BlockedFor(forExecutor, REMOVE_BARRICADE_HOLDER_COMMAND_BLOCKED_INCOMPLETE);
            return false;
        }


        return true;
    }

    public override void Tick(float dt)
    {
        base.Tick(dt);

        Character me = (Character)executor.actor;

        // Losing the door completes the command instead of blocking it.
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
                // A failed GotoVerb means the door cannot be reached, so the command blocks. Other
                // failures are cleared and retried below.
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

                AttemptTransitionToVerb(new GotoVerb(target, target.pos, true, "Building"));
                return;
            }

            // Issued only once the pathing distance is 0.25 or less; an earlier tick issues a
            // GotoVerb toward the door position instead.
            AttemptTransitionToVerb(new RemoveBarricadeHolderVerb(target));
        }
    }
}
