/*
 * In-air state for a character. It can be entered from any verb, plays the InAir animation, can be
 * interrupted only by DieVerb or JumpVerb, and hands over to LandVerb when it ends.
 */
using UnityEngine;

public class FallVerb : Verb
{
    public FallVerb()
    {
    }

    public FallVerb(OctSaveInitializer initializer) : base(initializer)
    {
    }

    public override bool CanTransitionTo(VerbCharacterFacet executor)
    {
        return true;
    }

    public override bool CanInterrupt(Verb nextVerb)
    {
        // Every other verb, including another FallVerb, is refused while falling.
        switch (nextVerb)
        {
            case DieVerb _:
            case JumpVerb _:
                return true;
            default:
                return false;
        }
    }

    public override Verb NextVerb()
    {
        return new LandVerb();
    }

    protected override void Assigned(Verb previousVerb)
    {
        base.Assigned(previousVerb);

        this.executor.character.animations.PlayAnimation("Armature|InAir");
    }
}
