/// <summary>
/// Records who settled a peace offer, informing that pawn's subjects and place. Its subjects are
/// drawn from the offer's two rulers and its war, so the offer must be set. It declares no reaction
/// or text of its own, leaving those to the base class.
/// </summary>
public class PeaceOfferOutcomeInformation : Information
{
    public PawnContext            by    { get; private set; }
    public OfferedPeaceInformation offer { get; private set; }
        
    public PeaceOfferOutcomeInformation(PawnContext by, OfferedPeaceInformation offer) {
        this.by    = by;
        this.offer = offer;

        InformSubjects();
        if (by.pawn.place != null) {
            InformPlace(by.pawn.place);
        }
    }
    
    public PeaceOfferOutcomeInformation(OctSaveInitializer initializer) : base(initializer) {
        
    }
    
    /// <summary>
    /// The offerer is not visited; only the deciding pawn, both rulers and the war are.
    /// </summary>
    protected override void VisitSubjects() {
        VisitContextSubject(by);
        VisitContextSubject(offer.fromRuler);
        VisitContextSubject(offer.toRuler);
        VisitSubject(offer.war);
    }

    public override void VisitImplied(InformationVisitor visitor) {
        base.VisitImplied(visitor);
        visitor(offer);
    }
}
