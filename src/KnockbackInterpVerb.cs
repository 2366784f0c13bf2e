/*
 * Uses the JumpInterpVerb arc at speed 7.5, which the base constructor reads through the override,
 * so knockbacks travel faster and arc lower; the character keeps facing the point it was pushed
 * from.
 */
using UnityEngine;

public class KnockbackInterpVerb : JumpInterpVerb
{
    public override float speed
    {
        get
        {
            return 7.5f;
        }
    }

    public KnockbackInterpVerb(Vector3 from, Vector3 to, Verb then = null) : base(from, to, then)
    {
    }
    
    public KnockbackInterpVerb(OctSaveInitializer initializer)
        : base(initializer)
    {
    }

    // Called whenever we are assigned a new verb to execute
    protected override void Assigned(Verb previousVerb)
    {
        base.Assigned(previousVerb);

        executor.character.SetForward(from - to, false);
    }
}
