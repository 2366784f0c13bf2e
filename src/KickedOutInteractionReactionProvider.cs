/// <summary>
/// Supplies kicked-out reactions to scripts by reading the target subject and the expelled pawn
/// from a script context under configurable keys and handing them to
/// KickedOutInformation.GetReaction.
/// </summary>
public class KickedOutInteractionReactionProvider : ReactionProvider
{
  public string pawnKey = "pawn";

  public KickedOutInteractionReactionProvider()
  {

  }

  public KickedOutInteractionReactionProvider(string subjectKey, string pawnKey = "pawn") : base(subjectKey)
  {
    this.subjectKey = subjectKey;
    this.pawnKey = pawnKey;
  }

  public override InformationReaction GetReaction(Pawn from, OctScriptContext context)
  {
    // The Pawn read under pawnKey is passed where a PawnContext is expected.
    return KickedOutInformation.GetReaction(from, context.GetValue<ISubject>(subjectKey), context.GetValue<Pawn>(pawnKey));
  }
}
