/*
 * Records a pawn founding a new kingdom, informing subjects and the pawn's place; reactions come
 * from KingdomTransferInformation since none are overridden here, and the story value is 3.
 */
using UnityEngine;

public class FoundedKingdomInformation : KingdomTransferInformation {
  public FoundedKingdomInformation(PawnContext oldContext, PawnContext newContext, PawnTitleType newTitle) : base(oldContext, newContext, newTitle) {
    InformSubjects();
    if (newContext.pawn.place != null) {
      InformPlace(newContext.pawn.place);
    }
  }

  #region Init

  /// <summary>
  /// Used only by the MyGame.WorldLoad class.
  /// </summary>
  public FoundedKingdomInformation(OctSaveInitializer initializer) : base(initializer) {}

  #endregion

  #region Implementation
  #endregion

  public override float GetStoryValue() {
    return 3f;
  }

  #region UI

  public override string GetDetails(Pawn speaker, Pawn listener, OctScriptContext context = null) {
    // The founder is named through newContext.ruler, the ruler of the new kingdom.
    return NameVariant(speaker, listener, newContext.ruler, "I", "You", "{subject}") + " founded " + newContext.kingdom.GetName() + YearString(context) + ".";
  }

  #endregion
}
