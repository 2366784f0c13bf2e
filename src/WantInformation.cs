/// <summary>
/// Records how a ruler handled one of a pawn's wants, where `satisfaction` is signed by outcome.
/// The pawn reacts to its ruler and kingdom with the raw satisfaction, and the ruler has no
/// reaction. Every other pawn scales satisfaction by its opinion of the pawn and then by 0.125,
/// toward the ruler and kingdom only. For example, an opinion of 0.8 and a satisfaction of 0.5 give
/// 0.05. The text reads as the ruler's handling of the pawn's named want.
/// </summary>
public class WantInformation : Information {

    public PawnContext pawn {
        get;
        private set;
    }
    public WantType want {
        get;
        private set;
    }
    public float satisfaction {
        get;
        private set;
    }

    public WantInformation(PawnContext pawn, WantType want, float satisfaction) {
        this.pawn = pawn;
        this.want = want;
        this.satisfaction = satisfaction;

        InformSubjects();
    }

    public WantInformation(OctSaveInitializer initializer) : base(initializer) {
    }

    protected override void VisitSubjects() {
        VisitContextSubject(pawn);
    }

    public override InformationReaction GetInitialReaction(Pawn from, ISubject target) {
        if (from == pawn.pawn) {
            if (target == pawn.ruler) {
                return new InformationReaction(satisfaction);
            } else if (target == pawn.kingdom) {
                return new InformationReaction(satisfaction);
            }
        } else if (from == pawn.ruler) {
        } else {
            float k = from.GetOpinionValue(pawn.pawn) * satisfaction;
            if (target == pawn.ruler) {
                return new InformationReaction(k * 0.125f);
            } else if (target == pawn.kingdom) {
                return new InformationReaction(k * 0.125f);
            }
        }

        return InformationReaction.None;
    }

    public override string GetDetails(Pawn speaker, Pawn listener, OctScriptContext context = null) {
        return NameVariant(speaker, listener, pawn.ruler, "My", "Your", "{subject}'s") + " handling of " + NameVariant(speaker, listener, pawn.pawn, "my", "your", "{subject}'s") + " " + want.name + " want";
    }

}
