/*
 * Tracks one war between a declaring kingdom and the kingdom declared upon, and also serves as a
 * subject pawns can react to. It is built from a declaration, collects raids through AddRaid and
 * is closed by SetResolution, and its start and end are logged. Whether a resolution exists
 * switches the text's tense, its importance, its story value and whether reactions are scaled.
 */
using UnityEngine;

using System.Collections.Generic;

public class WarInformation : SubjectInformation, IGrammarIsDefectiveNoun {

    public DeclaredWarInformation declaration {
        get;
        private set;
    }

    /// <summary>
    /// Kept in the order added. VisitDetails yields them after the declaration and before the
    /// resolution.
    /// </summary>
    public List<RaidInformation> raids {
        get;
        private set;
    } = new List<RaidInformation>();

    public void AddRaid(RaidInformation raid) {
        raids.Add(raid);
    }

    public Information resolution {
        get;
        private set;
    }

    public void SetResolution(Information resolution) {
        this.resolution = resolution;
        // GetLogName falls back to GetName here, so the entry reads like "The A and B war ends".
        Manager<KingdomManager>.Instance.Log("War", GetLogName() + " ends");
    }

    public MoralInteractionType interactionType {
        get {
            return Manager<InformationManager>.Instance.GetMoralInteractionType("Oct.Information.MoralInteraction.AtWarWith");
        }
    }

    public WarInformation(DeclaredWarInformation declaration) {
        this.declaration = declaration;
        Manager<KingdomManager>.Instance.Log("War", GetLogName() + " begins");

        // Opinion-based transfers stay blocked while the subjects and the declarer's place are
        // informed. The using block lifts the block on exit, even if informing throws.
        using (var block = Manager<KingdomManager>.Instance.BlockOpinionBasedTransfers()) {
            InformSubjects();
            if (declaration.declarer.pawn.place != null) {
                InformPlace(declaration.declarer.pawn.place);
            }
        }
    }

    public WarInformation(OctSaveInitializer initializer) : base(initializer) {
    }

    /// <summary>The side of the declaration that is not the given kingdom.</summary>
    public Kingdom EnemyOf(Kingdom kingdom) {
        // A kingdom on neither side gets the declaring kingdom back.
        return declaration.fromRuler.kingdom == kingdom ? declaration.toRuler.kingdom : declaration.fromRuler.kingdom;
    }

    protected override void VisitSubjects() {
        VisitContextSubject(declaration.fromRuler);
        VisitContextSubject(declaration.toRuler);
        // Visiting the war itself lets reactions target it, as GetInitialReaction expects.
        VisitSubject(this);
    }

    public override InformationReaction GetInitialReaction(Pawn from, ISubject target) {
        // The declaring ruler welcomes the war itself with +1 and has no other reaction.
        if (from == declaration.fromRuler.ruler) {
            if (target is WarInformation) {
                return new InformationReaction(1.0f);
            }
        } else if (from == declaration.toRuler.ruler) {
            // This is checked first, so a declarer who is also the declaring ruler draws -0.125
            // here, not -0.5.
            if (target == declaration.declarer.pawn) {
                return new InformationReaction(-0.125f);
            } else if (target == declaration.fromRuler.ruler) {
                return new InformationReaction(-0.5f);
            } else if (target == declaration.fromRuler.kingdom) {
                return new InformationReaction(-0.5f);
            } else if (target is WarInformation) {
                return new InformationReaction(-1.0f);
            }
        } else {
            if (target is WarInformation) {
                // Uninvolved pawns carry over only the opinion change they would have toward the
                // declaring ruler.
                return new InformationReaction(interactionType.GetReaction(from, declaration.fromRuler.ruler, declaration.fromRuler, declaration.toRuler).deltaOpinion);
            } else {
                return interactionType.GetReaction(from, target, declaration.fromRuler, declaration.toRuler);
            }
        }

        return InformationReaction.None;
    }

    public override void VisitDetails(InformationVisitor visitor) {
        base.VisitDetails(visitor);

        visitor(declaration);

        foreach (RaidInformation raid in raids) {
            visitor(raid);
        }

        visitor(resolution);
    }

    public override string GetDetails(Pawn speaker, Pawn listener, OctScriptContext context = null) {
        Kingdom speakerKingdomm = speaker != null ? speaker.title.kingdom : null;
        Kingdom listenerKingdom = listener != null ? listener.title.kingdom : null;
        string s = null;
        if (resolution != null) {
            s = SubjectVariant(speakerKingdomm, listenerKingdom, declaration.fromRuler.kingdom, "We", "You", "{subject}") + " were at war with " + SubjectVariant(speakerKingdomm, listenerKingdom, declaration.toRuler.kingdom, "us", "you", "{subject}") + YearRangeString(declaration, resolution, context);
        } else {
            s = SubjectVariant(speakerKingdomm, listenerKingdom, declaration.fromRuler.kingdom, "We", "You", "{subject}") + " are at war with " + SubjectVariant(speakerKingdomm, listenerKingdom, declaration.toRuler.kingdom, "us", "you", "{subject}");
        }
        // For example, "We are at war with us" becomes "we are at war with us".
        if (s != null && context != null && context.GetValue<bool>("information.skipreason")) {
            s = s[0].ToString().ToLower() + s.Substring(1);
        }
        return s;
    }

    public override string GetName() {
        return "The " + declaration.fromRuler.kingdom.GetSingularName() + " and " + declaration.toRuler.kingdom.GetSingularName() + " war";
    }

    public bool IsDefectiveNoun(OctScriptContext context) {
        return true;
    }

    /// <summary>
    /// A finished war weighs 1.25 and an ongoing one 0.75; `opinionDot` is ignored.
    /// </summary>
    public override float GetImportance(float opinionDot = 0) {
        if (resolution != null) {
            return 1.25f;
        }
        return 0.75f;
    }

    /// <summary>
    /// Reactions to an ongoing war pass unscaled.
    /// </summary>
    public override void ScaleReaction(ref InformationReaction reaction) {
        if (resolution != null) {
            base.ScaleReaction(ref reaction);
        }
    }

    /// <summary>
    /// An ongoing war scores ten times a finished one.
    /// </summary>
    public override float GetStoryValue() {
        if (resolution == null) {
            return 5f;
        }

        return 0.5f;
    }

    protected override float ConversationScore(Pawn speaker, Pawn listener) {
        return base.ConversationScore(speaker, listener);
    }
}
