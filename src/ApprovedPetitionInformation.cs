/*
 * Records that a ruler approved a pawn's petition and scores how the approval is felt. The
 * petitioner's own reaction is a fixed gain toward its ruler and kingdom. The ruler itself gets no
 * reaction.
 */
using UnityEngine;

public class ApprovedPetitionInformation : Information
{
    public PawnContext pawn { get; private set; }

    public ApprovedPetitionInformation(PawnContext pawn)
    {
        this.pawn = pawn;
        InformSubjects();
    }

    public ApprovedPetitionInformation(OctSaveInitializer initializer) : base(initializer)
    {
    }

    protected override void VisitSubjects()
    {
        VisitContextSubject(pawn);
    }

    public override InformationReaction GetInitialReaction(Pawn from, ISubject target)
    {
        // The petitioner thinks slightly better of its ruler and of its kingdom, 0.1875 toward
        // each.
        if (from == pawn.pawn)
        {
            if (target == pawn.ruler)
            {
                return new InformationReaction(0.25f * 0.75f);
            }

            if (target == pawn.kingdom)
            {
                return new InformationReaction(0.25f * 0.75f);
            }
        }
        else if (from != pawn.ruler)
        {
            // Third parties react only when the petitioner has a kingdom. Their view of the
            // petitioner rises with their opinion of the ruler. Their view of the ruler and
            // kingdom rises with their opinion of the petitioner. An opinion of 1 gives 0.25 and
            // 0.125 respectively.
            if (pawn.kingdom != null)
            {
                if (target == pawn.pawn)
                {
                    return new InformationReaction(from.GetOpinionValue(pawn.ruler) * 0.5f * 0.5f);
                }
                
                if (target == pawn.ruler)
                {
                    return new InformationReaction(from.GetOpinionValue(pawn.pawn) * 0.25f * 0.5f);
                }
                
                if (target == pawn.kingdom)
                {
                    return new InformationReaction(from.GetOpinionValue(pawn.pawn) * 0.25f * 0.5f);
                }
            }
        }
        
        return InformationReaction.None;
    }

    public override string GetDetails(Pawn speaker, Pawn listener, OctScriptContext context = null)
    {
        return NameVariant(speaker, listener, pawn.ruler, "I", "You", "{subject}") + 
               " approved " +
               NameVariant(speaker, listener, pawn.pawn, "my", "your", "{subject}'s") + " petition";
    }
}
