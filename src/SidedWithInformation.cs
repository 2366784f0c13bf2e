/*
 * Records that a ruler backed one pawn against another. The constructor picks the stronger of the
 * ruler's justifications for either side as the stated reason. Reactions depend on who is
 * reacting: the ruler has none, the favoured and opposed pawns have fixed values, and everyone
 * else goes through the "SidedWith" moral interaction. The text names all three parties, then the
 * year and the reason.
 */
using UnityEngine;

public class SidedWithInformation : Information {

    public PawnContext with {
        get;
        private set;
    }
    public PawnContext against {
        get;
        private set;
    }

    public MoralInteractionType interactionType {
        get {
            return Manager<InformationManager>.Instance.GetMoralInteractionType("Oct.Information.MoralInteraction.SidedWith");
        }
    }

    public SidedWithInformation(PawnContext with, PawnContext against) {
        this.with = with;
        this.against = against;

        Information withReason;
        float withStrength;
        // The ruler's justification is asked for both pawns; the call for the opposed pawn passes
        // an extra true flag.
        with.ruler.GetJustification(with.pawn, out withReason, out withStrength);
        Information againstReason;
        float againstStrength;
        with.ruler.GetJustification(against.pawn, out againstReason, out againstStrength, true);
        if (withReason != null) {
            if (againstReason != null) {
                // A tie goes to the favoured side. For example, strengths of 0.4 and 0.7 pick the
                // opposed side's reason. When neither side has a reason, none is set.
                if (withStrength >= againstStrength) {
                    SetReason(withReason);
                } else {
                    SetReason(againstReason);
                }
            } else {
                SetReason(withReason);
            }
        } else if (againstReason != null) {
            SetReason(againstReason);
        }

        InformSubjects();
    }

    public SidedWithInformation(OctSaveInitializer initializer) : base(initializer) {
    }

    protected override void VisitSubjects() {
        VisitContextSubject(with);
        VisitContextSubject(against);
    }

    public override InformationReaction GetInitialReaction(Pawn from, ISubject target) {
        // The deciding ruler gets no reaction, and the two pawns get none toward targets other
        // than the ruler and kingdom.
        if (from != with.ruler) {
            if (from == with.pawn) {
                if (target == with.ruler) {
                    // The favoured pawn warms to the deciding ruler and kingdom.
                    return new InformationReaction(0.125f);
                } else if (target == with.kingdom) {
                    return new InformationReaction(0.125f);
                }
            } else if (from == against.pawn) {
                if (target == with.ruler) {
                    return new InformationReaction(-0.25f);
                } else if (target == with.kingdom) {
                    return new InformationReaction(-0.25f);
                }
            } else {
                // Any pawn outside the dispute judges it by moral interaction, with both contexts
                // passed.
                return interactionType.GetReaction(from, target, with, against);
            }
        }

        return InformationReaction.None;
    }

    public override string GetDetails(Pawn speaker, Pawn listener, OctScriptContext context = null) {
        return NameVariant(speaker, listener, with.ruler, "I", "You", "{subject}") + " sided with " + NameVariant(speaker, listener, with.pawn, "me", "you", "{subject}") + " against " + NameVariant(speaker, listener, against.pawn, "me", "you", "{subject}") + YearString(context) + ReasonString(speaker, listener, context) + ".";
    }

}
