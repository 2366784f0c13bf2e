/*
 * Records a pawn's death and registers it with the pawn as its death information before informing
 * subjects and the pawn's place. It also serves as the pawn's diplomacy entry, with no kingdom
 * attached.
 */
using UnityEngine;

public class DiedInformation : Information {
  public Pawn pawn;

  public DiedInformation(Pawn pawn) {
    this.pawn = pawn;
    // copied from PawnContext
    pawn.SetDeathInformation(this);
    InformSubjects();
    if (pawn.place != null) {
      InformPlace(pawn.place);
    }
  }
  #region Init

  /// <summary>
  /// Used only by the MyGame.WorldLoad class.
  /// </summary>
  public DiedInformation(OctSaveInitializer initializer) : base(initializer) {}

  #endregion

  protected override void VisitSubjects() {
    VisitSubject(pawn);
  }

  #region UI

  public override string GetDetails(Pawn speaker, Pawn listener, OctScriptContext context = null) {
    return NameVariant(speaker, listener, pawn, "I", "You", "{subject}") + " died" + YearString(context);
  }

  #endregion

  #region Diplomacy

  public override Pawn GetDiplomacyPawn() {
    return pawn;
  }

  public override Kingdom GetDiplomacyKingdom() {
    return null;
  }

  public override Information GetDiplomacyInformation() {
    return this;
  }

  protected override float ConversationScore(Pawn speaker, Pawn listener) {
    // Doubles the base conversation score.
    return base.ConversationScore(speaker, listener) * 2f;
  }

  public override bool ShowDiplomacyChange(Kingdom toKingdom) {
    // True only when the target kingdom's diplomacy entry for the pawn is an InKingdomInformation
    // whose pawn belongs to some other kingdom; a missing entry or no kingdom gives false.
    InKingdomInformation kingdomTransfer = toKingdom.GetDiplomacyInfo(pawn) as InKingdomInformation;
    if (kingdomTransfer != null) {
      if (kingdomTransfer.pawn.kingdom != null) {
        if (kingdomTransfer.pawn.kingdom != toKingdom) {
          return true;
        }
      }
    }
    return false;
  }
  #endregion
}
