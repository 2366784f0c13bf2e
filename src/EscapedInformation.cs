/*
 * Records a pawn escaping from its old kingdom, informing subjects and the place where the pawn
 * now is.
 */
using UnityEngine;

public class EscapedInformation : KingdomTransferInformation {

  public EscapedInformation(PawnContext oldContext, PawnContext newContext, PawnTitleType newTitle) : base(oldContext, newContext, newTitle) {
    InformSubjects();
    if (newContext.pawn.place != null) {
      InformPlace(newContext.pawn.place);
    }
  }

  #region Init

  /// <summary>
  /// Used only by the MyGame.WorldLoad class.
  /// </summary>
  public EscapedInformation(OctSaveInitializer initializer) : base(initializer) {}

  #endregion

  #region Implementation

  public override InformationReaction GetInitialReaction(Pawn from, ISubject target) {
    // Among those involved, only the old ruler reacts, -0.25 toward the escapee, and the escapee
    // gets no reaction. Every other pawn, the new ruler included, reacts by opinion, e.g. opinion
    // 2 of the old ruler gives -0.5 toward the escapee.
    if (from == oldContext.ruler) {
      if (target == oldContext.pawn) {
        return new InformationReaction(-0.25f);
      }
    } else if (from != oldContext.pawn) {
      if (target == oldContext.pawn) {
        return new InformationReaction(from.GetOpinionValue(oldContext.ruler) * -0.25f);
      } else if (target == oldContext.ruler) {
        return new InformationReaction(from.GetOpinionValue(oldContext.pawn) * -0.25f);
      } else if (target == oldContext.kingdom) {
        return new InformationReaction(from.GetOpinionValue(oldContext.pawn) * -0.25f, -0.125f);
      }
    }
    return InformationReaction.None;
  }
  #endregion

  #region UI

  public override string GetDetails(Pawn speaker, Pawn listener, OctScriptContext context = null) {
    return NameVariant(speaker, listener, oldContext.pawn, "I", "You", "{subject}") + " escaped";
  }
  #endregion
}
