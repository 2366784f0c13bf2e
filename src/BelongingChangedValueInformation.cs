/*
 * Records that a pawn's belonging gained or lost value by a given delta. Only the owner's context
 * subjects are informed. The owner reacts toward its ruler and kingdom by the prestige worth of
 * the delta. The ruler reacts through its opinion of the owner.
 */
using UnityEngine;

public class BelongingChangedValueInformation : Information
{
    public PawnContext owner { get; private set; }
    public BelongingFacet belonging { get; private set; }
    public float delta { get; private set; }

    public BelongingChangedValueInformation(PawnContext owner, BelongingFacet belonging, float delta)
    {
        this.owner = owner;
        this.belonging = belonging;
        this.delta = delta;
        InformSubjects();
    }

    public BelongingChangedValueInformation(OctSaveInitializer initializer) : base(initializer)
    {
    }

    protected override void VisitSubjects()
    {
        VisitContextSubject(owner);
    }

    public override InformationReaction GetInitialReaction(Pawn from, ISubject target)
    {
        if (from == owner.pawn)
        {
            // An owner who is its own ruler weighs the change at 0.75; any other owner weighs it
            // at 0.5.
            var mult = from == owner.ruler ? 0.75f : 0.5f;
            var value = belonging.GetPrestigeValue(owner.pawn.character, delta);
            if (target == owner.ruler)
                return new InformationReaction(value * mult);
            if (target == owner.kingdom)
                return new InformationReaction(value * mult);
        }
        else if (from == owner.ruler)
        {
            var value = belonging.GetPrestigeValue(owner.pawn.character, delta);
            // The opinion's floor depends on the sign. For a gain, a disliked owner counts as 0,
            // so the ruler is never upset by a gain. For a loss, the opinion is kept down to -1.
            // Value -0.4 with opinion 0.5 gives -0.05; with opinion -0.5 it gives +0.05.
            if (target == owner.ruler)
                return new InformationReaction(value * 0.25f * Mathf.Max(from.GetOpinionValue(owner.pawn), value > 0.0f ? 0.0f : -1.0f));
            if (target == owner.kingdom)
                return new InformationReaction(value * 0.25f * Mathf.Max(from.GetOpinionValue(owner.pawn), value > 0.0f ? 0.0f : -1.0f));
        }
        
        return InformationReaction.None;
    }

    public override string GetDetails(Pawn speaker, Pawn listener, OctScriptContext context = null)
    {
        // A zero delta reads as gained.
        if (delta >= 0.0f)
            return NameVariant(speaker, listener, owner.pawn, "My", "Your", "{subject}'s") + " " +
                   belonging.GetName() + " gained value";
        return NameVariant(speaker, listener, owner.pawn, "My", "Your", "{subject}'s") + " " +
               belonging.GetName() + " lost value";
    }

    public override float MemoryDurationMultiplier(Pawn to)
    {
        return 0.5f;
    }
}
