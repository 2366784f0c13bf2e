/// <summary>
/// Records a morally weighted act: an interacter acting on an interactee, with an optional opposee,
/// which the three-argument constructor sets to PawnContext.None. On creation it informs its
/// subjects and the surroundings of each of the three pawns. Reactions and text are delegated to
/// its MoralInteractionType.
/// </summary>
public class MoralInteractionInformation : Information
{
  public PawnContext interacter { get; private set; }
  public PawnContext interactee { get; private set; }
  public PawnContext opposee { get; private set; }
  public MoralInteractionType type { get; private set; }

  public MoralInteractionInformation(PawnContext interacter, PawnContext interactee, MoralInteractionType type) : this(interacter, interactee, PawnContext.None, type)
  {
  
  }
  public MoralInteractionInformation(PawnContext interacter, PawnContext interactee, PawnContext opposee, MoralInteractionType type)
  {
    this.interacter = interacter;
    this.interactee = interactee;
    this.opposee = opposee;
    this.type = type;

    InformSubjects();
    // Called for all three pawns, the None opposee included, each with false and 5.
    InformNearby(interactee.pawn, false, 5f);
    InformNearby(interacter.pawn, false, 5f);
    InformNearby(opposee.pawn, false, 5f);
  }
  public MoralInteractionInformation(OctSaveInitializer initializer) : base(initializer)
  {
  }

  protected override void VisitSubjects()
  {
    VisitContextSubject(interacter);
    VisitContextSubject(interactee);
    VisitContextSubject(opposee);
  }

  public override InformationReaction GetInitialReaction(Pawn from, ISubject target)
  {
    return type.GetReaction(from, target, interacter, interactee, opposee);
  }

  public override string GetLines(Pawn speaker, Pawn listener, OctScriptContext context = null)
  {
    return type.GetLines(speaker, listener, interacter.pawn, interactee.pawn, opposee.pawn);
  }
  public override string GetDetails(Pawn speaker, Pawn listener, OctScriptContext context = null)
  {
    // Details name only the interacter and the interactee; the opposee appears only in the grammar
    // lines.
    return type.GetDetails(speaker, listener, interacter.pawn, interactee.pawn);
  }
}
