/*
 * Plays an emote animation and completes when animation layer 0 reports completion or when an
 * optional timeout expires, whichever comes first. It can be entered from any verb.
 */
using UnityEngine;

public class EmoteVerb : Verb
{
    private string animation;
    private TimeStamp until = default(TimeStamp);

    public EmoteVerb(string animation, float length = 0f)
    {
        this.animation = animation;
        // A length of 0 or less leaves `until` at zero, which Tick treats as no timeout.
        if (length > 0f)
        {
            this.until = Manager<TimeManager>.Instance.seconds + length;
        }
    }

    public EmoteVerb(OctSaveInitializer initializer) : base(initializer)
    {
    }

    public override bool CanTransitionTo(VerbCharacterFacet executor)
    {
        return true;
    }

    protected override void Assigned(Verb previousVerb)
    {
        base.Assigned(previousVerb);

        // With a null animation nothing new plays, and completion rests on layer 0 or the timeout.
        if (this.animation != null)
        {
            this.executor.character.animations.PlayAnimation(this.animation);
        }
    }

    public override void Tick(float dt)
    {
        base.Tick(dt);

        if(this.executor.character.animations.IsAnimationComplete(0))
        {
            this.Complete();
            return;
        }

        if (!this.until.IsZero() && Manager<TimeManager>.Instance.seconds >= this.until)
        {
            this.Complete();
            return;
        }
    }
}
