/*
 * Sends the executor to a terrain gatherable actor and runs a GatherGatherableVerb on it. The
 * skill is Mining by default, and subclasses can override it. CanExecute requires the target to be
 * reachable and a Primary item with a Damage stat. Tick uses a GotoVerb until the executor is
 * within 0.5 pathing distance, then the gather verb. The command completes when the gather verb
 * completes or the target is gone.
 */
using UnityEngine;

public class GatherGatherableCommand : Command
{
    protected TerrainGatherableActor target;

    public override string RelevantSkill()
    {
        return "Mining";
    }
    
    public GatherGatherableCommand(Actor owner, TerrainGatherableActor target) : base(owner)
    {
        this.target = target;
    }
    public GatherGatherableCommand(OctSaveInitializer initializer) : base(initializer)
    {
    }

    /// <summary>
    /// Straight-line distance between target and executor. For example, offsets of 3 and 4 give a
    /// heuristic of 5.
    /// </summary>
    public override float GetHeuristic(CommandCharacterFacet forExecutor)
    {
        return (target.pos - forExecutor.character.pos).magnitude;
    }

    public override void VisitFuturePathTargets(CommandCharacterFacet forExecutor, System.Action<Vector3> visitor)
    {
        visitor(target.pos);
    }

    public override string ToString()
    {
        if(target != null)
        {
            return "Gathering " + target.type.itemType.GetName();
        }
        return "Gathering";
    }

    public override bool CanExecute(CommandCharacterFacet forExecutor, OctScriptContext castingContext = null, Command parent = null, bool micro = false)
    {
        if (!base.CanExecute(forExecutor, castingContext, parent, micro))
        {
            return false;
        }

        if(!target.CanPathTo(forExecutor.actor))
        {
            BlockedFor(forExecutor, COMMAND_BLOCKED_UNREACHABLE);
            return false;
        }

        // A Primary item that is not an InstancedItem becomes null from the cast and is treated as
        // no weapon.
        var equippedWeapon = forExecutor.character.inventory.GetEquipped("Primary") as InstancedItem;
        if(equippedWeapon == null)
        {
            BlockedFor(forExecutor, COMMAND_BLOCKED_REQUIRES_WEAPON);
            return false;
        }
        if(!equippedWeapon.HasStat("Damage"))
        {
            BlockedFor(forExecutor, COMMAND_BLOCKED_REQUIRES_WEAPON);
            return false;
        }
        return true;
    }

    public override void Tick(float dt)
    {
        base.Tick(dt);

        if(target == null)
        {
            Complete();
            return;
        }
        if(target.destroyed)
        {
            Complete();
            return;
        }

        if(bodyVerb != null)
        {
            if(bodyVerb.complete)
            {
                // When a GotoVerb completes, bodyVerb is cleared so the gather verb can start
                // below in this same tick.
                if(bodyVerb is GotoVerb)
                {
                    bodyVerb = null;
                }
                else if(bodyVerb is GatherGatherableVerb)
                {
                    Complete();
                    return;
                }
            }
            else if (bodyVerb.interrupted)
            {
                Blocked();
                return;
            }
            else if(bodyVerb.failed)
            {
                // A failed GotoVerb gets the path-failed code; any other failed verb blocks with
                // code 0.
                Blocked((bodyVerb is GotoVerb) ? COMMAND_BLOCKED_PATH_FAILED : 0); // One reason is because the source ran out!
                return;
            }
        }
        
        if(bodyVerb == null)
        {
            // RelevantSkill is virtual, so a subclass's skill reaches both verbs. The GotoVerb
            // stops at 0.5, the same distance this check accepts.
            if(target.GetPathingTargetDistance(executor.actor) <= 0.5f)
            {
                AttemptTransitionToVerb(new GatherGatherableVerb(target, RelevantSkill()));
            }
            else
            {
                AttemptTransitionToVerb(new GotoVerb(target, target.pos, forWork: true, RelevantSkill(), 0.5f));
            }
        }
    }
}
