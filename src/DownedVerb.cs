using UnityEngine;

public class DownedVerb : Verb
{
    BedPropActor targetBed;

    public DownedVerb(OctSaveInitializer initializer) : base(initializer)
    {
    }

    public DownedVerb(BedPropActor targetBed)
    {
        this.targetBed = targetBed;
    }

    public override bool CanTransitionTo(VerbCharacterFacet executor)
    {
        return executor.verb is ToDownedVerb || executor.verb is RestVerb || executor.character.type.skipToDown;
    }

    public override bool CanInterrupt(Verb nextVerb)
    {
        return nextVerb is DieVerb || nextVerb is RestVerb;
    }

    public override Verb NextVerb()
    {
        // The bed is read when NextVerb is called and may be null if the character is not in one.
        return new RestVerb(this.executor.character.inBed);
    }

    protected override void Assigned(Verb previousVerb)
    {
        base.Assigned(previousVerb);

        // With no target bed, the character is left wherever they are.
        if (this.targetBed != null)
        {
            this.executor.character.SetInBed(this.targetBed);
        }

        this.executor.character.animations.PlayAnimation("Armature|Downed");
    }

    public override void Tick(float dt)
    {
        base.Tick(dt);

        if (!this.executor.character.downed)
        {
            this.Complete();
        }
    }
}
