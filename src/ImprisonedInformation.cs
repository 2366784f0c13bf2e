/*
 * Records a pawn imprisoned by a guard, and treats it as a capture when the guard's kingdom is at
 * war with the prisoner's old kingdom. The war is looked up once in the constructor, and that
 * result selects the moral interaction type that supplies reactions, lines and details.
 */
using UnityEngine;

public class ImprisonedInformation : KingdomTransferInformation {
  public PawnContext guard { get; private set; }
  public WarInformation war { get; private set; }

  public MoralInteractionType interactionType {
    get {
      if (war != null) {
        return Manager<InformationManager>.Instance.GetMoralInteractionType("Oct.Information.MoralInteraction.Captured");
      }
      return Manager<InformationManager>.Instance.GetMoralInteractionType("Oct.Information.MoralInteraction.Imprisoned");
    }
  }

  public ImprisonedInformation(PawnContext oldContext, PawnContext newContext, PawnTitleType newTitle, PawnContext guard) : base(oldContext, newContext, newTitle) {
    this.guard = guard;
    // Without a kingdom on either side, war stays null, so the event counts as a plain
    // imprisonment.
    if (guard.kingdom != null && oldContext.kingdom != null) {
      war = guard.kingdom.GetWar(oldContext.kingdom);
    }
    InformSubjects();
    if (oldContext.pawn.place != null) {
      InformPlace(oldContext.pawn.place);
    }
  }

  #region Init

  /// <summary>
  /// Used only by the MyGame.WorldLoad class.
  /// </summary>
  public ImprisonedInformation(OctSaveInitializer initializer) : base(initializer) {}

  #endregion

  protected override void VisitSubjects() {
    VisitContextSubject(guard);
  }

  #region Implementation

  public override InformationReaction GetInitialReaction(Pawn from, ISubject target) {
    // Unlike lines and details, the reaction receives the whole guard and prisoner contexts rather
    // than their pawns.
    return interactionType.GetReaction(from, target, guard, oldContext);
  }
  #endregion

  #region UI

  public override string GetLines(Pawn speaker, Pawn listener, OctScriptContext context = null) {
    return interactionType.GetLines(speaker, listener, guard.pawn, oldContext.pawn);
  }

  public override string GetDetails(Pawn speaker, Pawn listener, OctScriptContext context = null) {
    return interactionType.GetDetails(speaker, listener, guard.pawn, oldContext.pawn);
  }
  #endregion
}
