/// <summary>
/// Records a ruler expelling a pawn from its kingdom, using the old context (pawn, ruler and
/// kingdom before the move) for reasons, reactions and text. The constructor asks the old ruler for
/// a justification against the pawn, attaches it as the reason, then informs the subjects and the
/// pawn's place. GetReaction gives the expelled pawn fixed resentment and gives everyone except the
/// ruler a reaction driven by opinion.
/// </summary>
public class KickedOutInformation : KingdomTransferInformation
{
  public KickedOutInformation(PawnContext oldContext, PawnContext newContext, PawnTitleType newTitle) : base(oldContext, newContext, newTitle)
  {
    Information reason;
    float score;

    // The justification comes from the ruler's side here and is attached only when one is found.
    if (oldContext.ruler.GetJustification(oldContext.pawn, out reason, out score))
    {
      SetReason(reason);
    }

    InformSubjects();

    if (oldContext.pawn.place != null)
    {
      InformPlace(oldContext.pawn.place);
    }
  }
  public KickedOutInformation(OctSaveInitializer initializer) : base(initializer)
  {
  }

  public new static InformationReaction GetReaction(Pawn from, ISubject target, PawnContext context)
  {
    // The expelled pawn reacts with -1.5 toward its old ruler and its old kingdom.
    if (from == context.pawn) 
    {
      if (target == context.ruler) 
      {
        return new InformationReaction(-1.5f, 0f);
      }
      else if (target == context.kingdom)
      {
        return new InformationReaction(-1.5f, 0f);
      }
    }
    else if (from != context.ruler)
    {
      if (target == context.pawn)
      {
        return new InformationReaction(from.GetOpinionValue(context.ruler) * -0.25f, 0f);
      }
      else if (target == context.ruler)
      {
        return new InformationReaction(from.GetOpinionValue(context.pawn) * -0.25f, 0f);
      }
      else if (target == context.kingdom)
      {
        return new InformationReaction(from.GetOpinionValue(context.pawn) * -0.25f, 0f);
      }
    }

    return InformationReaction.None;
  }
  public override InformationReaction GetInitialReaction(Pawn from, ISubject target)
  {
    return GetReaction(from, target, oldContext);
  }

  /// <summary>
  /// Fixed story value of 3.
  /// </summary>
  public override float GetStoryValue()
  {
    return 3f;
  }

  public override string GetDetails(Pawn speaker, Pawn listener, OctScriptContext context = null)
  {
    return NameVariant(speaker, listener, oldContext.ruler, "I", "You") + " kicked " + NameVariant(speaker, listener, oldContext.pawn, "me", "you") + " out of " + oldContext.kingdom.GetName() + YearString(context) + ReasonString(speaker, listener, context) + ".";
  }
}
