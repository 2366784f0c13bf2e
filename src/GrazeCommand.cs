/*
 * Moves a character to foliage and runs a GrazeVerb with the given food amount. It completes when
 * a graze finishes, when the foliage is missing or destroyed, or when the character's Food stat
 * reaches 90. An interruption or a non-movement failure clears the verb so the next step is chosen
 * again in the same tick. Only a failed GotoVerb blocks the command.
 */
using UnityEngine;

public class GrazeCommand : Command
{
    public Foliage target { get; private set; }
    private float foodPerGraze;

    public GrazeCommand(OctSaveInitializer initializer) : base(initializer)
    {
    }

    public GrazeCommand(Actor owner, Foliage target, float foodPerGraze) : base(owner)
    {
        this.target = target;
        this.foodPerGraze = foodPerGraze;
    }

    public override void VisitFuturePathTargets(CommandCharacterFacet forExecutor, System.Action<Vector3> visitor)
    {
        visitor(target.pos);
    }

    public override string ToString()
    {
        return "Grazing";
    }

    public override void Tick(float dt)
    {
        base.Tick(dt);

        var ec = executor.character;

        // This check runs before anything else, so a character that is fed enough stops even
        // partway through the approach.
        if(ec.stats.GetStatValue("Food") >= 90f)
        {
            Complete();
            return;
        }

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
                if(bodyVerb is GotoVerb)
                {
                    bodyVerb = null;
                }
                else if(bodyVerb is GrazeVerb)
                {
                    Complete();
                    return;
                }
            }
            else if (bodyVerb.interrupted)
            {
                bodyVerb = null;
            }
            else if(bodyVerb.failed)
            {
                if (bodyVerb is GotoVerb) { Blocked(COMMAND_BLOCKED_PATH_FAILED); return; }

                // A failed GrazeVerb is dropped instead of blocking, so grazing is tried again
                // right away if the character is still in range.
                bodyVerb = null;
            }
        }
        
        if(bodyVerb == null)
        {
            // Grazing starts within a quarter tile; otherwise a GotoVerb with its default radius
            // moves toward the foliage.
            if(target.GetPathingTargetDistance(executor.actor) <= OctoberMath.TILE_SIZE / 4)
            {
                AttemptTransitionToVerb(new GrazeVerb(target, foodPerGraze));
            }
            else
            {
                AttemptTransitionToVerb(new GotoVerb(target, target.pos));
            }
        }
    }
}
