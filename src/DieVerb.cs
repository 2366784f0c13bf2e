using UnityEngine;

/// <summary>
/// Plays the death animation for one second and then hands over to DeadVerb.
/// </summary>
public class DieVerb : Verb
{
    TimeStamp deadTime = default(TimeStamp);

    public DieVerb(OctSaveInitializer initializer) : base(initializer)
    {
    }

    public DieVerb()
    {
    }

    public override bool CanTransitionTo(VerbCharacterFacet executor)
    {
        return true;
    }

    public override bool CanInterrupt(Verb nextVerb)
    {
        // DieVerb is only interrupted by DeadVerb, so no other verb can cut the death short.
        return nextVerb is DeadVerb; // when transitioning to DeadVerb this verb needs to ignore any cleanup related to 'interruption'
    }

    protected override void Assigned(Verb previousVerb)
    {
        base.Assigned(previousVerb);

        // Die, then just go into a 'dead' state.
        this.deadTime = Manager<TimeManager>.Instance.seconds + 1f;

        Character character = (Character)this.executor.actor;

        string animationName = "Armature|Die";
        if (previousVerb is DownedVerb || previousVerb is RestVerb)
        {
            // need a seamless transition from Downed/Sleeping => Dead, skipping the death animation
            animationName = "Armature|Dead";
        }

        character.animations.PlayAnimation(animationName);

        character.audio.PlayAudio(character.GetAudioHandle("Death"), "Verb", false, 1f);

        if (character.behavior != null && character.type.bloodFountain != null)
        {
            // The emitter is spawned at the origin and then attached to the neck, which positions
            // it.
            BlobDebrisEmitterActor emitter = Manager<DebrisManager>.Instance.MaybeSpawnEmitter(character.type.bloodFountain, Vector3.zero, 1f);

            if (emitter != null)
            {
                // Attach the blood fountain debris emitter
                character.Attach(emitter, "Neck");
            }
        }
    }

    public override Verb NextVerb()
    {
        return new DeadVerb();
    }

    public override void Tick(float dt)
    {
        base.Tick(dt);

        if (Manager<TimeManager>.Instance.seconds >= this.deadTime)
        {
            this.Complete();
        }
    }
}
