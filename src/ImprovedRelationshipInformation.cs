/*
 * Records a pawn feeling better about its ruler, a memory that is never kept long term and whose
 * duration is scaled by 0.25.
 */
using UnityEngine;

public class ImprovedRelationshipInformation : Information {
  public PawnContext pawn { get; private set; }

  public ImprovedRelationshipInformation(PawnContext pawn) {
    this.pawn = pawn;
    InformSubjects();
  }

  #region Init

  /// <summary>
  /// Used only by the MyGame.WorldLoad class.
  /// </summary>
  public ImprovedRelationshipInformation(OctSaveInitializer initializer) : base(initializer) {}

  #endregion

  protected override void VisitSubjects() {
    VisitContextSubject(pawn);
  }

  public override InformationReaction GetInitialReaction(Pawn from, ISubject target) {
    // The pawn gains 0.5 toward its ruler and kingdom, the ruler gains 0.25 toward itself and its
    // kingdom, and nobody else reacts.
    if (from == pawn.pawn) {
      if (target == pawn.ruler) {
        return new InformationReaction(0.5f);
      } else if (target == pawn.kingdom) {
        return new InformationReaction(0.5f);
      }
    } else if (from == pawn.ruler) {
      if (target == pawn.ruler) {
        return new InformationReaction(0.25f);
      } else if (target == pawn.kingdom) {
        return new InformationReaction(0.25f);
      }
    }
    return InformationReaction.None;
  }

  public override bool CanRememberLongTerm {
    get {
      return false;
    }
  }

  public override string GetDetails(Pawn speaker, Pawn listener, OctScriptContext context = null) {
    return NameVariant(speaker, listener, pawn.pawn, "I feel", "You feel", "{subject} feels") + " better about " + NameVariant(speaker, listener, pawn.ruler, "me", "you", "{subject}");
  }

  public override float MemoryDurationMultiplier(Pawn to) {
    return 0.25f;
  }
}
