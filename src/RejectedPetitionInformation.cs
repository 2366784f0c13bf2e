/// <summary>
/// Records that a ruler rejected a pawn's petition and sets how pawns feel about it. The petitioner
/// reacts with -0.1875 toward its ruler and kingdom, and the ruler itself has no reaction. Other
/// pawns react only when the petitioner has a kingdom. They turn against the petitioner by a
/// quarter of their opinion of the ruler, and against the ruler and kingdom by an eighth of their
/// opinion of the petitioner. For example, an opinion of 0.8 of the petitioner gives -0.1.
/// </summary>
public class RejectedPetitionInformation : Information {

    public PawnContext pawn {
        get;
        private set;
    }

    public RejectedPetitionInformation(PawnContext pawn) {
        this.pawn = pawn;

        InformSubjects();
    }

    public RejectedPetitionInformation(OctSaveInitializer initializer) : base(initializer) {
    }

    protected override void VisitSubjects() {
        VisitContextSubject(pawn);
    }

    public override InformationReaction GetInitialReaction(Pawn from, ISubject target) {
        if (from == pawn.pawn) {
            if (target == pawn.ruler) {
                return new InformationReaction(-0.1875f);
            } else if (target == pawn.kingdom) {
                return new InformationReaction(-0.1875f);
            }
        } else if (from == pawn.ruler) {
        } else if (pawn.kingdom != null) {
            if (target == pawn.pawn) {
                return new InformationReaction(from.GetOpinionValue(pawn.ruler) * -0.25f);
            } else if (target == pawn.ruler) {
                return new InformationReaction(from.GetOpinionValue(pawn.pawn) * -0.125f);
            } else if (target == pawn.kingdom) {
                return new InformationReaction(from.GetOpinionValue(pawn.pawn) * -0.125f);
            }
        }

        return InformationReaction.None;
    }

    public override string GetDetails(Pawn speaker, Pawn listener, OctScriptContext context = null) {
        return Information.NameVariant(speaker, listener, pawn.ruler, "I", "You", "{subject}") + " rejected " + Information.NameVariant(speaker, listener, pawn.pawn, "my", "your", "{subject}'s") + " petition";
    }

}
