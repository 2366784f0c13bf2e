/*
 * Records a pawn being freed, optionally by someone given in by, and informs subjects and the
 * pawn's place.
 */
using UnityEngine;

public class FreedInformation : KingdomTransferInformation {
  public PawnContext by { get; private set; }

  public MoralInteractionType interactionType {
    get {
      return Manager<InformationManager>.Instance.GetMoralInteractionType("Oct.Information.MoralInteraction.Freed");
    }
  }

  public FreedInformation(PawnContext oldContext, PawnContext newContext, PawnTitleType newTitle, PawnContext by) : base(oldContext, newContext, newTitle) {
    this.by = by;
    InformSubjects();
    if (oldContext.pawn.place != null) {
      InformPlace(oldContext.pawn.place);
    }
  }

  #region Init

  /// <summary>
  /// Used only by the MyGame.WorldLoad class.
  /// </summary>
  public FreedInformation(OctSaveInitializer initializer) : base(initializer) {}

  #endregion

  protected override void VisitSubjects() {
    VisitContextSubject(by);
  }

  #region Implementation
  public override InformationReaction GetInitialReaction(Pawn from, ISubject target) {
    // Without a freer there is no reaction. With one, the Freed moral interaction type decides it,
    // with the freer's pawn as actor and the freed pawn as target.
    if (by != null) {
      return interactionType.GetReaction(from, target, by.pawn, oldContext.pawn);
    }
    return InformationReaction.None;
  }
  #endregion

  #region UI
  public override string GetDetails(Pawn speaker, Pawn listener, OctScriptContext context = null) {
    // Names the freer through RulerOrPawn, and falls back to a passive sentence when no freer is
    // known.
    if (by != null) {
      return NameVariant(speaker, listener, by.RulerOrPawn(), "I", "You", "{subject}") + " freed " + NameVariant(speaker, listener, oldContext.pawn, "me", "you", "{subject}");
    }
    return NameVariant(speaker, listener, oldContext.pawn, "I", "You", "{subject}") + " was freed";
  }
  #endregion
}
