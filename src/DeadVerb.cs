using UnityEngine;

/// <summary>
/// Final state after death: the corpse item is dropped and the dead pose is held.
/// </summary>
public class DeadVerb : Verb
{
    public DeadVerb(OctSaveInitializer initializer) : base(initializer)
    {
    }

    public DeadVerb()
    {
    }

    public override bool CanTransitionTo(VerbCharacterFacet executor)
    {
        return executor.verb == null || executor.verb is DieVerb; // when a character dies, all their verbs get Cancelled, so if we dont allow Dead verb to transition in from null we end up never having a Dead state
    }

    protected override void Assigned(Verb previousVerb)
    {
        base.Assigned(previousVerb);

        // Drop items upon dying.
        this.executor.character.SpawnCorpseItem();
        // The dead pose is played after SpawnCorpseItem has dropped the carried items.
        this.executor.character.animations.PlayAnimation("Armature|Dead");
        this.executor.character.SetCosmeticSlotHidden("Eyes", true);
    }
}
