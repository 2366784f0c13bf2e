/*
 * Wraps a single GotoVerb so that movement can run as a command, for example as a child of other
 * commands. The verb receives the target actor, position, work flag, skill and arrival radius. The
 * command completes when the verb completes and blocks with the path-failed code when the verb
 * fails.
 */
using UnityEngine;

public class GotoCommand : Command
{
    private Actor targetActor;
    /// <summary>
    /// Fixed destination. It is used whenever there is no target actor or the target actor is off
    /// the map.
    /// </summary>
    public Vector3 target { get; private set; }
    private float withinDist;
    private bool forWork;
    private string skill;

    public override string RelevantSkill()
    {
        return skill;
    }

    public GotoCommand(Actor owner, Actor targetActor, Vector3 target, bool forWork = false, string skill = null, float withinDist = OctoberMath.TILE_SIZE / 4) : base(owner)
    {
        this.targetActor = targetActor;
        this.target = target;
        this.forWork = forWork;
        this.skill = skill;
        this.withinDist = withinDist;
    }

    public GotoCommand(OctSaveInitializer initializer) : base(initializer)
    {
        
    }

    public override string ToString()
    {
        if(targetActor != null)
        {
            return "Going to " + targetActor.GetName();
        }

        return "Going";
    }

    public override void VisitFuturePathTargets(CommandCharacterFacet forExecutor, System.Action<Vector3> visitor)
    {
        if(targetActor != null)
        {
            // A target actor on the map is visited at its current position rather than at the
            // stored destination.
            if(!targetActor.offMap)
            {
                visitor(targetActor.pos);
            }
            else
            {
                visitor(target);
            }
        }
        else 
        { 
            visitor(target);
        }
    }

    public override void Tick(float dt)
    {
        base.Tick(dt);

        var ec = executor.character;

        var verbs = ec.bodyVerbs;

        if (bodyVerb != null)
        {
            if (bodyVerb.complete)
            {
                Complete();
                return;
            }
            else if (bodyVerb.interrupted)
            {
                // An interrupted verb is cleared and the tick ends. The next tick starts a new
                // GotoVerb.
                bodyVerb = null;
                return;
            }
            else if (bodyVerb.failed)
            {
                Blocked(COMMAND_BLOCKED_PATH_FAILED);
                return;
            }
        }
        else
        {
            AttemptTransitionToVerb(new GotoVerb(targetActor, target, forWork, skill, withinDist: withinDist));
        }
    }
}
