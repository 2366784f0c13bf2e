/// <summary>
/// Records a ruler dissolving its kingdom. The ruler's context, which carries the kingdom, is the
/// only subject, and the text has the ruler state that it dissolved that kingdom.
/// </summary>
public class KingdomDissolvedInformation : Information
{
  public PawnContext ruler { get; private set; }

  public KingdomDissolvedInformation(PawnContext ruler)
  {
    this.ruler = ruler;

    InformSubjects();
  }
  public KingdomDissolvedInformation(OctSaveInitializer initializer) : base(initializer)
  {
  }

  protected override void VisitSubjects()
  {
    VisitContextSubject(ruler);
  }

  public override string GetDetails(Pawn speaker, Pawn listener, OctScriptContext context = null)
  {
    return NameVariant(speaker, listener, ruler.pawn, "I", "You") + " dissolved " + ruler.kingdom.GetName();
  }
}
