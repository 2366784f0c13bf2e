/// <summary>
/// Records that a pawn is excited for a new beginning, announced through InformSubjects when built
/// from a pawn context. Only that pawn reacts, with a full 1 toward its own ruler and kingdom;
/// every other hearer or target gets InformationReaction.None. The save-initializer constructor
/// hands everything to the base and sets nothing itself.
/// </summary>
public class NewBeginningInformation : Information
{
    public PawnContext pawn { get; private set; }

    public NewBeginningInformation(PawnContext pawn) {
        this.pawn = pawn;
        InformSubjects();
    }

    public NewBeginningInformation(OctSaveInitializer initializer) : base(initializer) {
        
    }
    
    protected override void VisitSubjects() {
        VisitContextSubject(pawn);
    }

    public override InformationReaction GetInitialReaction(Pawn from, ISubject target) {
        if (from == pawn.pawn) {
            if (target == pawn.ruler) {
                return new InformationReaction(1f, 0f);
            }
            if (target == pawn.kingdom) {
                return new InformationReaction(1f, 0f);
            }
        }
        return InformationReaction.None;
    }

    public override string GetDetails(Pawn speaker, Pawn listener, OctScriptContext context = null) {
        return NameVariant(speaker, listener, pawn.pawn, "I am", "You are", "{subject} is") + " excited for a new beginning.";
    }

    /// <summary>
    /// Every hearer keeps this memory at half the base duration, regardless of who they are.
    /// </summary>
    public override float MemoryDurationMultiplier(Pawn to) {
        return 0.5f;
    }
}
