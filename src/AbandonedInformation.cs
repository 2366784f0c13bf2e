/// <summary>
/// Records that one pawn was abandoned by another and spreads that fact. The constructor informs
/// both subjects and, when the abandoned pawn has a place, that place as well. Reactions, spoken
/// lines and details are all handed to the abandoned moral interaction type, with the abandoner as
/// actor and the abandoned pawn as target.
/// </summary>
public class AbandonedInformation : Information
{
    public PawnContext pawn { get; private set; }
    public PawnContext by { get; private set; }

    /// <summary>
    /// Looked up by key on every access rather than cached.
    /// </summary>
    public MoralInteractionType interactionType =>
        Manager<InformationManager>.Instance.GetMoralInteractionType(
            "Oct.Information.MoralInteraction.Abandoned");

    public AbandonedInformation(PawnContext pawn, PawnContext by)
    {
        this.pawn = pawn;
        this.by = by;
        InformSubjects();
        if (pawn.pawn.place != null)
        {
            InformPlace(pawn.pawn.place);
        }
    }

    public AbandonedInformation(OctSaveInitializer initializer) : base(initializer)
    {
    }

    protected override void VisitSubjects()
    {
        VisitContextSubject(pawn);
        VisitContextSubject(by);
    }

    public override InformationReaction GetInitialReaction(Pawn from, ISubject target)
    {
        return interactionType.GetReaction(from, target, by, pawn);
    }

    public override string GetLines(Pawn speaker, Pawn listener, OctScriptContext context = null)
    {
        return interactionType.GetLines(speaker, listener, by.pawn, pawn.pawn);
    }

    public override string GetDetails(Pawn speaker, Pawn listener, OctScriptContext context = null)
    {
        return interactionType.GetDetails(speaker, listener, by.pawn, pawn.pawn);
    }
}
