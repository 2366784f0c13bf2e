/*
 * Records one ruler declaring war on another and creates the WarInformation that tracks the war
 * itself. The constructor first attaches the declaring ruler's justification as the reason and
 * then creates the war. Only after that does it inform subjects and the declarer's place, inside a
 * block on opinion-based transfers, so they receive a complete record while those transfers are
 * held back. Reactions come from the DeclaredWar moral interaction type, which is looked up on
 * each access.
 */
using UnityEngine;

public class DeclaredWarInformation : Information {
  public PawnContext declarer { get; private set; }
  public PawnContext fromRuler { get; private set; }
  public PawnContext toRuler { get; private set; }
  public WarInformation war { get; private set; }

  public MoralInteractionType interactionType {
    get {
      return Manager<InformationManager>.Instance.GetMoralInteractionType("Oct.Information.MoralInteraction.DeclaredWar");
    }
  }

  public DeclaredWarInformation(PawnContext declarer, PawnContext fromRuler, PawnContext toRuler) {
    this.declarer = declarer;
    this.fromRuler = fromRuler;
    this.toRuler = toRuler;
    // get possible excuse
    Information reason;
    float justified;
    // The reason is set only when a justification is found; otherwise the record has none.
    if (fromRuler.ruler.GetJustification(toRuler.pawn, out reason, out justified)) {
      SetReason(reason);
    }
    // actual war creation
    war = new WarInformation(this);
    // inform after war exists and link it to reason, also inform about the place where the declaration took place
    using (KingdomManager.OpinionBasedTransfersBlock block = Manager<KingdomManager>.Instance.BlockOpinionBasedTransfers()) {
      InformSubjects();
      if (declarer.pawn.place != null) {
        InformPlace(declarer.pawn.place);
      }
    }
  }

  #region Init

  /// <summary>
  /// Used only by the MyGame.WorldLoad class.
  /// </summary>
  public DeclaredWarInformation(OctSaveInitializer initializer) : base(initializer) {}

  #endregion

  protected override void VisitSubjects() {
    VisitContextSubject(declarer);
    VisitContextSubject(fromRuler);
    VisitContextSubject(toRuler);
    VisitSubject(war);
  }

  public override InformationReaction GetInitialReaction(Pawn from, ISubject target) {
    return interactionType.GetReaction(from, target, fromRuler.pawn, toRuler.pawn);
  }

  public override string GetDetails(Pawn speaker, Pawn listener, OctScriptContext context = null) {
    return NameVariant(speaker, listener, declarer.ruler, "I", "You", "{subject}") + " declared war with " + NameVariant(speaker, listener, toRuler.ruler, "me", "you", "{subject}") + YearString(context) + ReasonString(speaker, listener, context) + ".";
  }

  public override float GetStoryValue() {
    // Counts ten times more as a story while the war is unresolved.
    if (war.resolution != null) {
      return 1f;
    }
    return 10f;
  }

  public override void VisitImplied(InformationVisitor visitor) {
    base.VisitImplied(visitor);
    // Passes the war on, so visiting implied information reaches it as well.
    visitor.Invoke(war);
  }
}
