/*
 * Records a ruler ignoring a desertion warning from one of its pawns and informs the subjects of
 * that pawn context.
 */
using UnityEngine;

public class DesertionWarningIgnoredInformation : Information {
  public PawnContext pawn { get; private set; }

  public DesertionWarningIgnoredInformation(PawnContext pawn) {
    this.pawn = pawn;
    InformSubjects();
  }

  #region Init

  /// <summary>
  /// Used only by the MyGame.WorldLoad class.
  /// </summary>
  public DesertionWarningIgnoredInformation(OctSaveInitializer initializer) : base(initializer) {}

  #endregion

  protected override void VisitSubjects() {
    VisitContextSubject(pawn);
  }

  public override InformationReaction GetInitialReaction(Pawn from, ISubject target) {
    if (from == pawn.pawn) {
      // The warning pawn reacts -0.25 toward every target except itself, and the ruler has no
      // reaction. Anyone else reacts against the ruler and kingdom in proportion to how much they
      // like the pawn, e.g. opinion 4 gives -0.5.
      if (target != pawn.pawn) {
        return new InformationReaction(-0.25f);
      }
    } else if (from != pawn.ruler) {
      float value = from.GetOpinionValue(pawn.pawn);
      if (target == pawn.ruler) {
        return new InformationReaction(value * -0.125f);
      } else if (target == pawn.kingdom) {
        return new InformationReaction(value * -0.125f);
      }
    }
    return InformationReaction.None;
  }

  public override string GetDetails(Pawn speaker, Pawn listener, OctScriptContext context = null) {
    return NameVariant(speaker, listener, pawn.ruler, "I", "You", "{subject}") + " ignored desertion warning from " + NameVariant(speaker, listener, pawn.pawn, "me", "you", "{subject}");
  }
}
