/*
 * Records that a pawn pushed others' views of a subject up or down, with `direction` giving the
 * sign and strength. The news spreads both to the subjects and to pawns near the swayer. The
 * static GetReaction holds the reaction rules so that SwayedOpinionReactionProvider can compute
 * the same values from script context without an instance.
 */
using UnityEngine;

public class SwayedOpinionInformation : Information {

    public PawnContext swayer {
        get;
        private set;
    }
    public ISubject of {
        get;
        private set;
    }
    public float direction {
        get;
        private set;
    }

    public SwayedOpinionInformation(PawnContext swayer, ISubject of, float direction) {
        this.swayer = swayer;
        this.of = of;
        this.direction = direction;

        InformSubjects();
        InformNearby(swayer.pawn, false, 5f);
    }

    public SwayedOpinionInformation(OctSaveInitializer initializer) : base(initializer) {
    }

    protected override void VisitSubjects() {
        VisitContextSubject(swayer);
        VisitSubject(of);
    }

    public static InformationReaction GetReaction(Pawn from, ISubject target, PawnContext swayer, ISubject of, float direction) {
        // The swayed-about subject reacts to the swayer's ruler at half the direction, and to the
        // kingdom at a quarter, with a second value of |direction|*0.25.
        if (from == of) {
            if (target == swayer.ruler) {
                return new InformationReaction(direction * 0.5f);
            } else if (target == swayer.kingdom) {
                return new InformationReaction(direction * 0.25f, Mathf.Abs(direction) * 0.25f);
            } else {
                return InformationReaction.None;
            }
        } else if (target == of) {
            // Opinion of the swayer is shifted by 1 and halved, so an opinion of 0 gives 0.5. For
            // example, an opinion of 0.6 and a direction of 1 give 1.6*0.5*1*0.5 = 0.4.
            return new InformationReaction((from.GetOpinionValue(swayer.pawn) + 1f) * 0.5f * direction * 0.5f);
        } else {
            Opinion ofOpinion = from.GetOpinion(of);
            // Stays 0 when there is no opinion, so the reaction is 0.
            float orgValue = 0f;
            if (ofOpinion != null) {
                orgValue = ofOpinion.GetValue();
                ofOpinion.VisitModifiers(delegate(FeelingModifier modifier) {
                    // Deltas from earlier swaying are stripped so that past swaying does not
                    // compound. For example, a value of 0.5 with 0.2 from swaying gives 0.3, and
                    // with a direction of 1 and importance 0.75 the result is 0.3*0.75*0.5 =
                    // 0.1125.
                    if (modifier.reason.info is SwayedOpinionInformation) {
                        orgValue -= modifier.delta;
                    }
                });
            }
            return new InformationReaction(orgValue * direction * of.GetImportance() * 0.5f);
        }
    }

    public override InformationReaction GetInitialReaction(Pawn from, ISubject target) {
        return GetReaction(from, target, swayer, of, direction);
    }

    public override string GetDetails(Pawn speaker, Pawn listener, OctScriptContext context = null) {
        // A direction of zero is worded as swaying "away from".
        if (direction > 0f) {
            return NameVariant(speaker, listener, swayer.pawn, "I", "You", "{subject}") + " swayed people towards " + NameVariant(speaker, listener, of, "me", "you", "{subject}") + ".";
        }
        return NameVariant(speaker, listener, swayer.pawn, "I", "You", "{subject}") + " swayed people away from " + NameVariant(speaker, listener, of, "me", "you", "{subject}") + ".";
    }

}
