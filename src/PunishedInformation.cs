/// <summary>
/// Records a ruler punishing a pawn on behalf of another pawn. The pawn who was served warms to the
/// punishing ruler and kingdom. The punished pawn resents the ruler and kingdom of that other pawn.
/// All remaining hearers, except the ruler, use the Punished moral interaction.
/// </summary>
public class PunishedInformation : Information
{
    public PawnContext pawn { get; private set; }
    public PawnContext becauseOf { get; private set; }
    
    public MoralInteractionType interactionType => Manager<InformationManager>.Instance.GetMoralInteractionType("Oct.Information.MoralInteraction.Punished");
    
    public PunishedInformation(PawnContext pawn, Pawn becauseOf) {
        this.pawn      = pawn;
        // The Pawn argument is assigned to a PawnContext property through an implicit conversion.
        this.becauseOf = becauseOf;

        InformSubjects();
    }
    
    public PunishedInformation(OctSaveInitializer initializer) : base(initializer) {
        
    }
    
    protected override void VisitSubjects() {
        VisitContextSubject(pawn);
        VisitContextSubject(becauseOf);
    }

    public override InformationReaction GetInitialReaction(Pawn from, ISubject target) {
        // The punishing ruler gets no reaction, and the two named pawns get none toward unlisted
        // targets.
        if (from != pawn.ruler) {
            if (from == becauseOf.pawn) {
                if (target == pawn.ruler) {
                    return new InformationReaction(0.25f * 0.5f, 0f);
                }

                if (target == pawn.kingdom) {
                    return new InformationReaction(0.25f * 0.5f, 0f);
                }
            } else if (from == pawn.pawn) {
                if (target == becauseOf.ruler) {
                    return new InformationReaction(-0.5f * 0.5f, 0f);
                }

                if (target == becauseOf.kingdom) {
                    // The kingdom reaction is -0.25 with a second component of -0.125.
                    return new InformationReaction(-0.5f * 0.5f, -0.25f * 0.5f);
                }
            } else {
                // becauseOf is passed before the punished pawn as the two parties of the
                // interaction.
                return interactionType.GetReaction(from, target, becauseOf, pawn);
            }
        }    

        return InformationReaction.None;
    }
    
    public override string GetDetails(Pawn speaker, Pawn listener, OctScriptContext context = null) {
        return NameVariant(speaker, listener, pawn.ruler, "I", "You", "{subject}") + " punished " +
               NameVariant(speaker, listener, pawn.pawn, "me", "you", "{subject}") + " on behalf of " +
               NameVariant(speaker, listener, becauseOf.pawn, "me", "you", "{subject}");
    }
}
