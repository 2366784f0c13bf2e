/*
 * Records that a pawn joined a kingdom, building on the kingdom-transfer record. That record's
 * constructor runs first and creates the new membership information. This constructor then
 * attaches the pawn's justification for its new ruler as the reason and tells the record's
 * subjects, plus the pawn's place if it has one. The static GetReaction scores opinion shifts, and
 * GetInitialReaction feeds it the new context and whether that membership is still current.
 */
using UnityEngine;

public class JoinedInformation : KingdomTransferInformation
{
  /// <summary>
  /// By the time this body runs, the base constructor has set newContext and newKingdomInfo.
  /// </summary>
  public JoinedInformation(PawnContext oldContext, PawnContext newContext, PawnTitleType newTitle) : base(oldContext, newContext, newTitle)
  {
    Information reason;
    float score;

    // A reason is attached only when the pawn finds a justification for the new ruler, and it is
    // set before InformSubjects runs.
    if (newContext.pawn.GetJustification(newContext.ruler, out reason, out score, false))
    {
      SetReason(reason);
    }

    InformSubjects();

    if (newContext.pawn.place != null)
    {
      InformPlace(newContext.pawn.place);
    }
  }
  public JoinedInformation(OctSaveInitializer initializer) : base(initializer)
  {
  }

  public new static InformationReaction GetReaction(Pawn from, ISubject target, PawnContext context, bool current = true)
  {
    // A membership that is no longer current counts half, so 0.125 becomes 0.0625.
    float recentness = current ? 1f : 0.5f;

    // The joining pawn warms slightly to its new ruler and kingdom; any other target gives None.
    if (from == context.pawn) 
    {
      if (target == context.ruler)
      {
        return new InformationReaction(0.125f * recentness, 0f);
      }
      else if (target == context.kingdom)
      {
        return new InformationReaction(0.125f * recentness, 0f);
      }
    }
    else if (context.kingdom != null)
    {
      // Bystanders react only when there is a kingdom. Toward the joiner they use their opinion of
      // the ruler times 0.25, so opinion 2 gives 0.5. Toward the ruler and the kingdom they use
      // their opinion of the joiner times 0.125.
      if (target == context.pawn)
      {
        return new InformationReaction(from.GetOpinionValue(context.ruler) * 0.25f * recentness, 0f);
      }
      else if (target == context.ruler)
      {
        return new InformationReaction(from.GetOpinionValue(context.pawn) * 0.125f * recentness, 0f);
      }
      else if (target == context.kingdom)
      {
        return new InformationReaction(from.GetOpinionValue(context.pawn) * 0.125f * recentness, 0f);
      }
    }

    return InformationReaction.None;
  }
  public override InformationReaction GetInitialReaction(Pawn from, ISubject target)
  {
    return GetReaction(from, target, newContext, newKingdomInfo.current);
  }
  
  public override string GetDetails(Pawn speaker, Pawn listener, OctScriptContext context = null)
  {
    return NameVariant(speaker, listener, newContext.pawn, "I", "You") + " joined " + newContext.kingdom.GetName() + YearString(context) + ReasonString(speaker, listener, context) + ".";
  }
}
