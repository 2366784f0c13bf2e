/// <summary>
/// Records that a pawn's ruler refused to let it leave the kingdom. A single pawn context supplies
/// the pawn, the ruler and the kingdom. The pawn resents both its ruler and kingdom, while other
/// hearers take sides by their opinions.
/// </summary>
public class PreventedLeavingInformation : Information
{
    public PawnContext pawn { get; private set; }
    
    public PreventedLeavingInformation(PawnContext pawn) {
        this.pawn = pawn;
        InformSubjects();
    }
    
    public PreventedLeavingInformation(OctSaveInitializer initializer) : base(initializer) {
        
    }
    
    protected override void VisitSubjects() {
        VisitContextSubject(pawn);
    }

    public override InformationReaction GetInitialReaction(Pawn from, ISubject target) {
        if (from == pawn.pawn) {
            if (target == pawn.ruler) {
                // A full -0.5 toward the ruler and again toward the kingdom.
                return new InformationReaction(-0.5f, 0f);
            }
            if (target == pawn.kingdom) {
                return new InformationReaction(-0.5f, 0f);
            }
        } else if (from != pawn.ruler) {
            if (target == pawn.pawn) {
                return new InformationReaction(from.GetOpinionValue(pawn.ruler, true) * -0.125f, 0f);
            }
            if (target == pawn.ruler) {
                return new InformationReaction(from.GetOpinionValue(pawn.pawn, true) * -0.25f, 0f);
            }
            if (target == pawn.kingdom) {
                // Only the kingdom reaction carries a non-zero second component, 0.125.
                return new InformationReaction(from.GetOpinionValue(pawn.pawn, true) * -0.25f, 0.125f);
            }
        }

        return InformationReaction.None;
    } 
    
    public override string GetDetails(Pawn speaker, Pawn listener, OctScriptContext context = null) {
        return NameVariant(speaker, listener, pawn.ruler, "I", "You", "{subject}") + " didn't allow " +
               NameVariant(speaker, listener, pawn.pawn, "me", "you", "{subject}") + " to leave " +
               pawn.kingdom.GetName();            
    }
}
