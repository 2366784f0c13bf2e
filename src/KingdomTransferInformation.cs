/*
 * Base record for a pawn moving between kingdoms, keeping the contexts from before and after the
 * move. The constructor captures the pawn's existing membership information before building new
 * InKingdomInformation for the new context and title, whose reason points back at this transfer.
 * That new membership is visited as implied information and serves as the diplomacy entry.
 * Subclasses add reasons, reactions and text on top.
 */
using UnityEngine;

public class KingdomTransferInformation : Information
{
  public PawnContext oldContext { get; private set; }
  public PawnContext newContext { get; private set; }
  public InKingdomInformation oldKingdomInfo { get; private set; }
  public InKingdomInformation newKingdomInfo { get; private set; }

  public KingdomTransferInformation(PawnContext oldContext, PawnContext newContext, PawnTitleType newTitle)
  {
    this.oldContext = oldContext;
    this.newContext = newContext;
    // Read before the new membership exists, so it holds the pawn's membership from before the
    // move.
    oldKingdomInfo = oldContext.pawn.kingdomInfo;
    newKingdomInfo = new InKingdomInformation(newContext, newTitle, this);
    newKingdomInfo.SetReason(this);
  }

  public KingdomTransferInformation(OctSaveInitializer initializer) : base(initializer)
  {
  }

  protected override void VisitSubjects()
  {
    VisitContextSubject(oldContext);
    VisitContextSubject(newContext);
  }

  public override void VisitImplied(InformationVisitor visitor)
  {
    base.VisitImplied(visitor);
    // Skipped when there is no new membership.
    if (newKingdomInfo != null)
    {
      visitor.Invoke(newKingdomInfo);
    }
  }

  public override Pawn GetDiplomacyPawn()
  {
    return newContext.pawn;
  }
  public override Kingdom GetDiplomacyKingdom()
  {
    return newContext.kingdom;
  }
  public override Information GetDiplomacyInformation()
  {
    return newKingdomInfo;
  }

  /// <summary>
  /// A still-current move into a kingdom other than toKingdom shows. Otherwise the answer rests on
  /// toKingdom's own diplomacy record of the pawn, which shows only if it places the pawn in a
  /// different kingdom.
  /// </summary>
  public override bool ShowDiplomacyChange(Kingdom toKingdom)
  {
    if (newKingdomInfo.current)
    {
      if (newContext.kingdom != null)
      {
        if (newContext.kingdom != toKingdom)
        {
          return true;
        }
      }
    }

    InKingdomInformation info = toKingdom.GetDiplomacyInfo(newContext.pawn) as InKingdomInformation;

    if (info != null)
    {
      if (info.pawn.kingdom != null)
      {
        if (info.pawn.kingdom != toKingdom)
        {
          return true;
        }
      }
    }
     
    return false;
  }
}
