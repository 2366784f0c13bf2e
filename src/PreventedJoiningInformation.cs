/// <summary>
/// Records that a ruler refused to let a pawn join its kingdom. The refused pawn resents that ruler
/// and kingdom. Other hearers, except the ruler, judge both sides against their opinion of the
/// other side. The text names ruler, pawn and the ruler's kingdom.
/// </summary>
public class PreventedJoiningInformation : Information
{
    public PawnContext ruler { get; private set; }
    public PawnContext pawn  { get; private set; }

    public PreventedJoiningInformation(PawnContext ruler, PawnContext pawn) {
        this.ruler = ruler;
        this.pawn  = pawn;
        
        InformSubjects();
    }
    
    public PreventedJoiningInformation(OctSaveInitializer initializer) : base(initializer) {
        
    }
    
    protected override void VisitSubjects() {
        VisitContextSubject(pawn);
        VisitContextSubject(ruler);
    }

    public override InformationReaction GetInitialReaction(Pawn from, ISubject target) {
        if (from == pawn.pawn) {
            if (target == ruler.ruler) {
                // 0.5 * 0.5 gives -0.25 toward the refusing ruler and again toward its kingdom.
                return new InformationReaction(-0.5f * 0.5f, 0f);
            }
            if (target == ruler.kingdom) {
                return new InformationReaction(-0.5f * 0.5f, 0f);
            }
        } else if (from != ruler.ruler) {
            if (target == pawn.pawn) {
                // Those who like the ruler think less of the refused pawn. Example: an opinion of
                // 0.8 gives -0.1.
                return new InformationReaction(from.GetOpinionValue(ruler.ruler, true) * -0.125f, 0f);
            }
            if (target == ruler.ruler) {
                // Those who like the pawn blame the ruler and kingdom. Example: an opinion of 0.8
                // gives 0.8 * -0.25 = -0.2.
                return new InformationReaction(from.GetOpinionValue(pawn.pawn, true) * -0.5f * 0.5f, 0f);
            }
            if (target == ruler.kingdom) {
                return new InformationReaction(from.GetOpinionValue(pawn.pawn, true) * -0.5f * 0.5f, 0f);
            }
        }

        return InformationReaction.None;
    }
    
    public override string GetDetails(Pawn speaker, Pawn listener, OctScriptContext context = null) {
        return NameVariant(speaker, listener, ruler.ruler, "I", "You", "{subject}") + " didn't allow " +
               NameVariant(speaker, listener, pawn.pawn, "me", "you", "{subject}") + " to join " +
               ruler.kingdom.GetName();
    }
}
