/*
 * Moves a character along a climbing link from one point to another. Assigned stows items, plays
 * the climb animation and faces the start point. Each Tick first checks the link; if the link is
 * destroyed or its projectile is missing or in flight, it requests a jump back to the start point
 * instead. Otherwise it moves toward the end point before running the base interpolation tick.
 */
using UnityEngine;

public class ClimbInterpVerb : InterpVerb {
    public ClimbPropPathingLinkInstance climbLink {
        get;
        private set;
    }

    public ClimbInterpVerb(
        ClimbPropPathingLinkInstance climbLink, Vector3 from, Vector3 to, Verb then = null) : base(from, to, then) {
        this.climbLink = climbLink;
    }

    public ClimbInterpVerb(OctSaveInitializer initializer) : base(initializer) { }

    /// <summary>
    /// Besides what the base allows, a climb may start from a JumpInterpVerb.
    /// </summary>
    public override bool CanTransitionTo(VerbCharacterFacet executor) {
        if (base.CanTransitionTo(executor)) {
            return true;
        }

        if (executor.verb is JumpInterpVerb) {
            return true;
        }

        return false;
    }

    /// <summary>
    /// A jump may always cut in, which is what the bail path below relies on.
    /// </summary>
    public override bool CanInterrupt(Verb nextVerb) {
        if (nextVerb is JumpInterpVerb) {
            return true;
        }

        return base.CanInterrupt(nextVerb);
    }

    protected override void Assigned(Verb previousVerb) {
        base.Assigned(previousVerb);
        executor.character.inventory.StowAll();
        executor.character.animations.PlayAnimation("Armature|Climb");
        executor.character.SetForward(from - executor.character.pos);
    }

    public override void Tick(float dt) {
        bool bail = false;

        if (climbLink.destroyed) {
            bail = true;
        } else if (climbLink.projectile == null) {
            bail = true;
        } else if (climbLink.projectile.inFlight) {
            bail = true;
        }

        if (bail) {
            // Bailing hands control to a jump from the current position back to the start point
            // and skips base.Tick for this frame.
            this.executor.AttemptTransition(new JumpInterpVerb(executor.character.pos, from));
            return;
        }

        Vector3 diff = to - executor.character.pos;
        float mag = diff.magnitude;
        if (mag > 0f) {
            diff /= mag;
            // Moves at 0.5 units per second, capped by the remaining distance so it never
            // overshoots; with dt 0.1 and 2 units left the step is 0.05.
            executor.character.Move(
                diff * Mathf.Min(dt * 0.5f, mag), dt, out Actor _dominant);
        }
        
        // Base tick runs after the move so it sees the updated position.
        base.Tick(dt);
    }
}
