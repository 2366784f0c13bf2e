/*
 * Records that a ruler turned down a peace offer, with reactions and wording built from the linked
 * offer.
 */
using UnityEngine;

public class RejectedPeaceInformation : PeaceOfferOutcomeInformation {
    
    public MoralInteractionType interactionType {
        get {
            return Manager<InformationManager>.Instance.GetMoralInteractionType("Oct.Information.MoralInteraction.RejectedPeace");
        }
    }

    public RejectedPeaceInformation(PawnContext by, OfferedPeaceInformation offer) : base(by, offer) {
    }

    public RejectedPeaceInformation(OctSaveInitializer initializer) : base(initializer) {
    }

    public override InformationReaction GetInitialReaction(Pawn from, ISubject target) {
        // The offer's receiving ruler and its offerer are passed as the two parties, in that
        // order, to the "RejectedPeace" moral interaction.
        return interactionType.GetReaction(from, target, offer.toRuler, offer.offerer);
    }

    public override string GetDetails(Pawn speaker, Pawn listener, OctScriptContext context = null) {
        // The rejecter comes from `by` and the offering ruler's pawn from the offer, each rendered
        // in first or second person when they are the speaker or listener, followed by the year.
        return NameVariant(speaker, listener, by.pawn, "I", "You", "{subject}") + " rejected a peace offer from " + NameVariant(speaker, listener, offer.fromRuler.pawn, "me", "you", "{subject}") + YearString(context);
    }

}
