/// <summary>
/// Records a ruler being conquered by another pawn during a war. It informs both contexts, the war,
/// and the conqueror's place when there is one. Reactions come from the conquered moral
/// interaction, with the conqueror as actor and the defeated ruler as target.
/// </summary>
public class ConqueredInformation : Information
{
    public PawnContext ruler { get; private set; }
    public PawnContext by { get; private set; }
    public WarInformation war { get; private set; }

    public MoralInteractionType interactionType =>
        Manager<InformationManager>.Instance.GetMoralInteractionType(
            "Oct.Information.MoralInteraction.Conquered");

    public ConqueredInformation(PawnContext ruler, PawnContext by, WarInformation war)
    {
        this.ruler = ruler;
        this.by = by;
        this.war = war;
        InformSubjects();
        if (by.pawn.place != null)
        {
            InformPlace(by.pawn.place);
        }
    }

    public ConqueredInformation(OctSaveInitializer initializer) : base(initializer)
    {
    }

    protected override void VisitSubjects()
    {
        VisitContextSubject(ruler);
        VisitContextSubject(by);
        VisitSubject(war);
    }

    public override InformationReaction GetInitialReaction(Pawn from, ISubject target)
    {
        // The stored contexts' pawns are converted back into contexts before being passed on,
        // rather than passing the stored contexts directly.
        return interactionType.GetReaction(from, target, (PawnContext)by.pawn, (PawnContext)ruler.pawn);
    }

    public override void VisitImplied(InformationVisitor visitor)
    {
        base.VisitImplied(visitor);
        // When a war was recorded, it is handed to the visitor as implied by this fact.
        if (war != null)
            visitor(war);
    }

    public override float GetStoryValue()
    {
        return 5f;
    }

    public override string GetDetails(Pawn speaker, Pawn listener, OctScriptContext context = null)
    {
        // The kingdom name is read from the stored ruler context.
        return NameVariant(speaker, listener, by.pawn, "I", "You", "{subject}") + " conquered " +
               NameVariant(speaker, listener, ruler.pawn, "me", "you", "{subject}") + " and " +
               ruler.kingdom.GetName() + YearString(context);
    }
}
