/*
 * Makes the executor run from a fixed point or from a character. Each tick it first updates the
 * threat position, but only while that character targets the executor. It then checks whether the
 * actor has arrived and handles the state of the body verb. If there is no destination, it asks
 * the pathing manager for a new flee tile, and then starts a GotoVerb to that tile. The command
 * completes after the actor stays near the tile until the timeout runs out, and it blocks when a
 * verb fails or no tile can be found.
 */
using UnityEngine;

public class FleeCommand : Command
{
    private Character fromCharacter;
    private Vector3 from;

    public TilePos to { get; private set; } = TilePos.Invalid;
    /// <summary>
    /// Seconds the actor must stay within a quarter tile of the destination before the command
    /// completes.
    /// </summary>
    private float timeout = 1f; // Time out after reaching locations after a second.

    public override string RelevantSkill()
    {
        return "Melee";
    }

    public FleeCommand(Actor owner, Vector3 from) : base(owner)
    {
        this.from = from;
    }
    public FleeCommand(Actor owner, Vector3 from, TilePos to) : base(owner)
    {
        this.from = from;
        this.to = to;
    }
    public FleeCommand(Actor owner, Character fromCharacter) : base(owner)
    {
        this.fromCharacter = fromCharacter;
        this.from = fromCharacter.pos;
    }
    public FleeCommand(OctSaveInitializer initializer) : base(initializer)
    {
    }

    public override string ToString()
    {
        if(fromCharacter != null)
        {
            return "Fleeing " + fromCharacter.GetName();
        }
        return "Fleeing";
    }

    public override void Tick(float dt)
    {
        base.Tick(dt);

        // Only a threat that is actively targeting the executor gets its position refreshed;
        // otherwise the position given at construction is kept.
        if(fromCharacter != null && fromCharacter.target == executor.character)
        {
            if(fromCharacter.GetPathingTargetPos(executor.actor, executor.actor.pos, out var fromActual, null, false))
            {
                from = fromActual;

                // If the threat gets within three tiles of the current destination, the
                // destination is dropped, so a new flee tile is picked further down in this same
                // tick.
                if((to - (TilePos)from).magnitude < OctoberMath.TILE_SIZE * 3)
                {
                    to = TilePos.Invalid;
                }
            }
        }

        if(to != TilePos.Invalid)
        {
            // Distance ignores floor height. The countdown only runs while the actor is within a
            // quarter tile, so with a timeout of 1 the actor waits there about one second before
            // completing.
            if(OctoberMath.DiffIgnoreFloorHeight((Vector3)to, executor.actor.pos).magnitude <= OctoberMath.TILE_SIZE / 4f)
            {
                timeout -= dt;
                if(timeout <= 0f)
                {
                    Complete();
                    return;
                }
            }
            else
            { 
                // Moving outside the arrival radius resets the countdown to a full second.
                timeout = 1f;
            }
        }

        if(bodyVerb != null)
        {
            if(bodyVerb.complete)
            {
                bodyVerb = null;
            }
            else
            {
                if(bodyVerb.interrupted)
                {
                    Blocked(0);
                    return;
                }
                else if(bodyVerb.failed)
                {
                    Blocked((bodyVerb is GotoVerb) ? COMMAND_BLOCKED_PATH_FAILED : 0);
                    return;
                }
            }
        }

        if(to == TilePos.Invalid)
        {

            var found = TilePos.Invalid;

            if(Manager<PathingManager>.Instance.FindBestSpot(executor.actor, executor.actor.tilePos, ref found, 5f, BlockingQuery.Pathing,
                (pos) =>
                {
                    // A tile on fire scores 0. Any other tile scores its distance from the threat
                    // plus up to 0.5 of random noise, so a tile 4 units away scores between 4 and
                    // 4.5.
                    if(Manager<FireManager>.Instance.OnFire(pos))
                    {
                        return 0f;
                    }

                    float rand = UnityEngine.Random.value; // Slight tie breaker
                    return (pos - (TilePos)from).magnitude + rand * 0.5f;
                }))
            {
                to = found;
            }
            else
            {
                Blocked(0);
                return;
            }
        }

        if(bodyVerb == null)
        {
            // The GotoVerb uses a quarter-tile radius, the same radius as the arrival check above.
            AttemptTransitionToVerb(new GotoVerb(null, (Vector3)to, true, "Melee", OctoberMath.TILE_SIZE / 4));
        }
    }
}
