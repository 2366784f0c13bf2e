/*
 * Records that a ruler took a belonging from a pawn, capturing its prestige for the owner at
 * creation. The owner and the ruler react with the negated prestige worth. Every other pawn judges
 * through the took-belonging moral interaction, with the ruler as actor and the owner as target.
 */
using UnityEngine;

public class BelongingTakenInformation : Information
{
    public PawnContext owner { get; private set; }
    public BelongingFacet belonging { get; private set; }
    public float prestige { get; private set; }

    public MoralInteractionType interactionType =>
        Manager<InformationManager>.Instance.GetMoralInteractionType(
            "Oct.Information.MoralInteraction.TookBelonging");

    public BelongingTakenInformation(PawnContext owner, BelongingFacet belonging)
    {
        this.owner = owner;
        this.belonging = belonging;
        prestige = belonging.GetPrestige(owner.pawn, false);
        InformSubjects();
    }

    public BelongingTakenInformation(OctSaveInitializer initializer) : base(initializer)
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
            // An owner who is also the ruler weighs the loss at 0.75, any other owner at 0.5. A
            // value of 0.4 gives -0.2 for an ordinary owner.
            var mult = from == owner.ruler ? 0.75f : 0.5f;
            var value = belonging.GetPrestigeValue(owner.pawn.character, prestige);
            if (target == owner.ruler)
                return new InformationReaction(-value * mult);
            if (target == owner.kingdom)
                return new InformationReaction(-value * mult);
        }
        else if (from == owner.ruler)
        {
            var value = belonging.GetPrestigeValue(owner.pawn.character, prestige);
            // Unlike the give case, the opinion is not floored. A ruler who dislikes the owner at
            // -0.5 gets +0.05 from a value of 0.4.
            if (target == owner.ruler)
                return new InformationReaction(-value * 0.25f * from.GetOpinionValue(owner.pawn));
            if (target == owner.kingdom)
                return new InformationReaction(-value * 0.25f * from.GetOpinionValue(owner.pawn));
        }
        else
        {
            // Third parties return from here for any target. The pawns are explicitly converted
            // into contexts for the interaction.
            return interactionType.GetReaction(from, target, (PawnContext)owner.ruler, (PawnContext)owner.pawn);
        }
        
        return InformationReaction.None;
    }
    
    public override string GetDetails(Pawn speaker, Pawn listener, OctScriptContext context = null)
    {
        return NameVariant(speaker, listener, owner.ruler, "I", "You", "{subject}") + 
               " took " +
               belonging.GetName() +
               " from " +
               NameVariant(speaker, listener, owner.pawn, "me", "you", "{subject}");
    }
    
    public override float MemoryDurationMultiplier(Pawn to)
    {
        return 0.5f;
    }
}
