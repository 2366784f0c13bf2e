/*
 * Moves a character along a ballistic arc toward a target point. The constructor picks a starting
 * vertical speed from the horizontal distance, the height gain and speed, and each Tick steps
 * horizontally at speed while integrating vertical velocity under a gravity of 10 per second
 * squared. Arrival is detected by the inherited InterpVerb Tick, which runs after the move and
 * completes the verb once the character is within 0.01 of the target.
 */
using UnityEngine;

public class JumpInterpVerb : InterpVerb
{
    public float yVel { get; private set; }

    public virtual float speed { get { return 3.0f; } }

    public JumpInterpVerb(Vector3 from, Vector3 to, Verb then = null) : base(from, to, then)
    {
        var flatDiff = (to - from);
        var heightDiff = flatDiff.y > 0.0f ? flatDiff.y : 0.0f;
        flatDiff.y = 0.0f;
        var time = flatDiff.magnitude / speed;
        if (time > 0.0f)
        {
            // With t the flat travel time, this speed gives a height of heightDiff at time t under
            // gravity 10. Example: flat distance 3 at speed 3 gives t = 1, and a height gain of 1
            // gives yVel = 1 + 5 = 6, since 6*1 - 5*1*1 = 1.
            this.yVel = heightDiff / time + 5.0f * time;
        }
        else
        {
            // With no horizontal distance the jump rises at heightDiff / speed, and zero height
            // gives zero starting speed.
            this.yVel = heightDiff / speed;
        }
    }
    
    public JumpInterpVerb(OctSaveInitializer initializer)
        : base(initializer)
    {
    }

    public override Verb NextVerb()
    {
        if (then != null)
        {
            return then;
        }

        return base.NextVerb();
    }
    
    // Called whenever we are assigned a new verb to execute
    protected override void Assigned(Verb previousVerb)
    {
        base.Assigned(previousVerb);

        executor.character.SetInterping(true);
        executor.character.animations.PlayAnimation("Armature|InAir", 1.0f);
    }

    // Called whenever we are given a new verb to execute, or are stopped without any new verb
    protected override void Unassigned(VerbCharacterFacet from, Verb nextVerb)
    {
        from.character.SetInterping(false);

        if (then == null)
        {
            from.character.SetPos(from.character.pos);
        }
        
        base.Unassigned(from, nextVerb);
    }

    // Called every frame to let the verb act
    public override void Tick(float dt)
    {
        var posDiff = to - executor.character.pos;
        posDiff.y = 0.0f;
        var delta = Vector3.zero;
        var dist = posDiff.magnitude;
        if (dist > 0.0f)
        {
            posDiff /= dist;
            delta = posDiff * Mathf.Min(dt * this.speed, dist);
        }

        // The step is yVel*dt - 5*dt*dt, taken before yVel is reduced, so the vertical motion is
        // exact for constant gravity at any frame time.
        delta.y = yVel * dt + 0.5f * (-10.0f * dt * dt);
        yVel -= 10.0f * dt;

        // Only when the horizontal distance is exactly zero and the character is falling past
        // to.y, snap to to.y so the base distance check can match.
        if (dist == 0.0f && executor.character.pos.y + delta.y <= to.y && yVel < 0.0f)
        {
            delta.y = to.y - executor.character.pos.y;
        }
            
        executor.character.Move(delta, dt, out _);

        // The base Tick runs after Move, so its done check sees the updated position.
        base.Tick(dt);
    }
}
