/// <summary>
/// Records a peace offer made by an offerer on behalf of one ruler's side to another ruler during a
/// war, with an outcome that can be attached later through SetOutcome. Hearers on the receiving
/// side warm to the offering side. Bystanders' reactions toward either side are scaled by how much
/// they like the other side's ruler. The offering ruler itself gets no reaction. The war is
/// reported as implied information, and the text names both kingdoms plus year and reason.
/// </summary>
public class OfferedPeaceInformation : Information
{
    public PawnContext            offerer   { get; private set; }
    public PawnContext            fromRuler { get; private set; }
    public PawnContext            toRuler   { get; private set; }
    public WarInformation         war       { get; private set; }
    public PeaceOfferOutcomeInformation outcome   { get; private set; }

    public void SetOutcome(PeaceOfferOutcomeInformation outcome) {
        this.outcome = outcome;
    }

    public OfferedPeaceInformation(PawnContext offerer, PawnContext fromRuler, PawnContext toRuler, WarInformation war) {
        this.offerer   = offerer;
        this.fromRuler = fromRuler;
        this.toRuler   = toRuler;
        this.war       = war;

        // The offering ruler's justification against the receiving pawn, when one exists, becomes
        // the stated reason shown by ReasonString.
        if (fromRuler.ruler.GetJustification(toRuler.pawn, out var justification, out _)) {
            SetReason(justification);
        }

        // The using declaration keeps opinion-based transfers blocked until the constructor
        // returns, covering both InformSubjects and InformPlace below.
        using var block = Manager<KingdomManager>.Instance.BlockOpinionBasedTransfers();
        
        InformSubjects();
        if (offerer.pawn.place != null) {
            InformPlace(offerer.pawn.place);
        }
    }

    public OfferedPeaceInformation(OctSaveInitializer initializer) : base(initializer) {
        
    }

    protected override void VisitSubjects() {
        VisitContextSubject(offerer);
        VisitContextSubject(fromRuler);
        VisitContextSubject(toRuler);
        VisitSubject(war);
    }

    public override InformationReaction GetInitialReaction(Pawn from, ISubject target) {
        // The offering ruler gets no reaction at all, and neither does the receiving pawn toward
        // targets other than the three listed.
        if (from != fromRuler.ruler) {
            if (from == toRuler.pawn) {
                if (target == offerer.pawn) {
                    // 0.5 * 0.125 = 0.0625 toward the offerer; the offering ruler and kingdom each
                    // get 0.5 * 0.5 = 0.25.
                    return new InformationReaction(0.5f * 0.125f, 0f);
                }
                if (target == fromRuler.ruler) {
                    return new InformationReaction(0.5f * 0.5f, 0f);
                }
                if (target == fromRuler.kingdom) {
                    return new InformationReaction(0.5f * 0.5f, 0f);
                }
            } else if (target == offerer.pawn) {
                // Bystanders judge the offering side by their opinion of the receiving ruler.
                // Example: an opinion of 0.8 gives 0.8 * 0.125 * 0.25 = 0.025 toward the offerer
                // and 0.1 toward the offering ruler or kingdom.
                return new InformationReaction(from.GetOpinionValue(toRuler.ruler, true) * 0.125f * 0.25f, 0f);
            } else if (target == fromRuler.ruler) {
                return new InformationReaction(from.GetOpinionValue(toRuler.ruler, true) * 0.125f, 0f);
            } else if (target == fromRuler.kingdom) {
                return new InformationReaction(from.GetOpinionValue(toRuler.ruler, true) * 0.125f, 0f);
            } else if (target == toRuler.ruler) {
                // The receiving side is judged instead by the bystander's opinion of the offering
                // ruler, at the same 0.125 scale.
                return new InformationReaction(from.GetOpinionValue(fromRuler.ruler, true) * 0.125f, 0f);
            } else if (target == toRuler.kingdom) {
                return new InformationReaction(from.GetOpinionValue(fromRuler.ruler, true) * 0.125f, 0f);
            }

        }

        return InformationReaction.None;
    }
    
    public override void VisitImplied(InformationVisitor visitor) {
        base.VisitImplied(visitor);
        visitor(war);
    }

    
    public override string GetDetails(Pawn speaker, Pawn listener, OctScriptContext context = null) {
        return fromRuler.kingdom.GetName() + " offered peace to " + toRuler.kingdom.GetName() + YearString(context) + ReasonString(speaker, listener, context) + ".";
    }
}
