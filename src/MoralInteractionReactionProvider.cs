/// <summary>
/// Lets scripts compute a moral interaction reaction. It reads the target subject and the
/// interacter, interactee and opposee pawns from a script context under configurable keys and
/// passes them to its configured MoralInteractionType.
/// </summary>
public class MoralInteractionReactionProvider : ReactionProvider
{
  public MoralInteractionType type = null;
  public string interacterKey = "interacter";
  public string interacteeKey = "interactee";
  public string opposeeKey = "opposee";

  public MoralInteractionReactionProvider()
  {
    
  }

  public MoralInteractionReactionProvider(MoralInteractionType type, string subjectKey, string interacterKey = "interacter", string interacteeKey = "interactee", string opposeeKey = "opposee") : base(subjectKey)
  {
    this.type = type;
    this.subjectKey = subjectKey;
    this.interacterKey = interacterKey;
    this.interacteeKey = interacteeKey;
    this.opposeeKey = opposeeKey;
  }

  public override InformationReaction GetReaction(Pawn from, OctScriptContext context)
  {
    // Without a type there is nothing to score, so the result is None.
    if (type != null)
    {
      return type.GetReaction(from, context.GetValue<ISubject>(subjectKey), context.GetValue<Pawn>(interacterKey), context.GetValue<Pawn>(interacteeKey), context.GetValue<Pawn>(opposeeKey));
    }
    else
    {
      return InformationReaction.None;
    }
  }
}
