/*
 * Records a diplomatic action from one ruler to another, with its outcome effect supplying both
 * the opinion changes for the two rulers and the details text.
 */
using UnityEngine;

public class DiplomaticActionInformation : Information {
  public PawnContext fromRuler { get; private set; }
  public PawnContext toRuler { get; private set; }
  public InformationDiplomaticActionOutcomeEffect effect { get; private set; }

  public DiplomaticActionInformation(PawnContext fromRuler, PawnContext toRuler, InformationDiplomaticActionOutcomeEffect effect) {
    this.fromRuler = fromRuler;
    this.toRuler = toRuler;
    this.effect = effect;
    InformSubjects();
  }

  #region Init

  /// <summary>
  /// Used only by the MyGame.WorldLoad class.
  /// </summary>
  public DiplomaticActionInformation(OctSaveInitializer initializer) : base(initializer) {}

  #endregion

  protected override void VisitSubjects() {
    VisitContextSubject(fromRuler);
    VisitContextSubject(toRuler);
  }

  public override InformationReaction GetInitialReaction(Pawn from, ISubject target) {
    // Each of the two rulers reacts only when its delta is nonzero, and then by the same amount
    // toward the other ruler and that ruler's kingdom; a zero delta gives no reaction.
    if (from == fromRuler.ruler) {
      if (effect.fromOpinionDelta != 0f) {
        if (target == toRuler.ruler) {
          return new InformationReaction(effect.fromOpinionDelta);
        } else if (target == toRuler.kingdom) {
          return new InformationReaction(effect.fromOpinionDelta);
        }
      }
    } else if (from == toRuler.ruler) {
      if (effect.toOpinionDelta != 0f) {
        if (target == fromRuler.ruler) {
          return new InformationReaction(effect.toOpinionDelta);
        } else if (target == fromRuler.kingdom) {
          return new InformationReaction(effect.toOpinionDelta);
        }
      }
    } else {
      // Other pawns react against each side in proportion to their opinion of the other side,
      // times -0.25; e.g. opinion 2 of the receiving side gives -0.5 toward the acting ruler.
      if (target == fromRuler.ruler) {
        return new InformationReaction(from.GetOpinionValue(toRuler.pawn) * -0.25f);
      } else if (target == fromRuler.kingdom) {
        return new InformationReaction(from.GetOpinionValue(toRuler.ruler) * -0.25f);
      } else if (target == toRuler.ruler) {
        return new InformationReaction(from.GetOpinionValue(fromRuler.ruler) * -0.25f);
      } else if (target == toRuler.kingdom) {
        return new InformationReaction(from.GetOpinionValue(fromRuler.ruler) * -0.25f);
      }
    }
    return InformationReaction.None;
  }

  public override string GetDetails(Pawn speaker, Pawn listener, OctScriptContext context = null) {
    // The text is built by the effect from both contexts.
    return effect.Information(fromRuler, toRuler);
  }
}
