using UnityEngine;

public class InterpVerb : Verb
{
    // The starting point of the motion
    public Vector3 from { get; private set; }
    
    // The ending point of the motion
    public Vector3 to { get; private set; }
    
    /// <summary>
    /// Optional verb returned by NextVerb once this motion completes, so interps can be chained.
    /// </summary>
    public Verb then { get; private set; }

    public InterpVerb(Vector3 from, Vector3 to, Verb then = null)
    {
        this.from = from;
        this.to = to;
        this.then = then;
    }
    
    /// <summary>
    /// Restores from a save without setting the endpoints; they stay at their defaults.
    /// </summary>
    public InterpVerb(OctSaveInitializer initializer)
    {
    }

    /// <summary>
    /// A scripted motion is never interrupted by another verb.
    /// </summary>
    public override bool CanInterrupt(Verb nextVerb)
    {
        return false;
    }
    
    public override bool CanTransitionTo(VerbCharacterFacet executor)
    {
        return !executor.character.dead;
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
        executor.character.SetForward(to - executor.character.pos, false);
    }

    // Called whenever we are given a new verb to execute, or are stopped without any new verb
    protected override void Unassigned(VerbCharacterFacet fromExecutor, Verb nextVerb)
    {
        fromExecutor.character.SetInterping(false);

        // When the follow-up is another interp the position is left to it; otherwise the current
        // position is committed.
        if (!(then is InterpVerb))
        {
            fromExecutor.character.SetPos(fromExecutor.character.pos);
        }
        
        base.Unassigned(fromExecutor, nextVerb);
    }

    // Determine if the interp is done
    protected virtual bool InterpDone()
    {
        const float Epsilon = 0.01f;
        return (executor.character.pos - to).magnitude <= Epsilon;
    }
    
    // Called every frame to let the verb act, return false to 'die'
    public override void Tick(float dt)
    {
        base.Tick(dt);

        // Done once within 0.01 units of the target; there is no timeout, so an unreachable target
        // never completes.
        if (InterpDone())
        {
            if (then == null)
            {
                // If we die at the end of this InterpVerb we want to play our death animation at the new pos
                // This used to be in CharBehTestDied, but was since moved here.
                var character = executor.character;
                var health = character.stats.GetStatValue("Health");
                if (health <= 0.0f)
                {
                    // Remove ourselves so we will not be interrupted by our own Damage() call
                    UnAssign(null);
                    
                    // Health already at or below zero, so a damage of 1.0 is enough to set off the
                    // death at the new position.
                    character.Damage(null, 1.0f);
                }
            }
            
            Complete();
            return;
        }
    }
}
