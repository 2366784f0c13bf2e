/// <summary>
/// Records a ruler accepting an earlier peace offer, building on the offer-outcome base that holds
/// the acceptor and the offer. The reaction comes from the accepted-peace moral interaction, with
/// the offer's receiving ruler as actor and the offerer as target. Details name the receiving
/// ruler, the offering ruler and the year.
/// </summary>
public class AcceptedPeaceInformation : PeaceOfferOutcomeInformation
{
    public MoralInteractionType interactionType =>
        Manager<InformationManager>.Instance.GetMoralInteractionType(
            "Oct.Information.MoralInteraction.AcceptedPeace");

    public AcceptedPeaceInformation(PawnContext by, OfferedPeaceInformation offer) : base(by, offer)
    {
    }

    public AcceptedPeaceInformation(OctSaveInitializer initializer) : base(initializer)
    {
    }

    public override InformationReaction GetInitialReaction(Pawn from, ISubject target)
    {
        return interactionType.GetReaction(from, target, offer.toRuler, offer.offerer);
    }

    public override float GetStoryValue()
    {
        // Fixed story weight. Among these facts, a conquest scores 5 and an alignment 1.
        return 3f;
    }

    public override string GetDetails(Pawn speaker, Pawn listener, OctScriptContext context = null)
    {
        return NameVariant(speaker, listener, offer.toRuler.pawn, "I", "You", "{subject}") +
               " accepted a peace offer from " +
               NameVariant(speaker, listener, offer.fromRuler.pawn, "me", "you", "{subject}") +
               YearString(context);
    }
}
