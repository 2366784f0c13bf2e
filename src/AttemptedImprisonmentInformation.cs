/// <summary>
/// Records a guard's attempt to imprison a pawn, informing both subjects and those near the pawn.
/// Reactions, lines and details all come from the attempted-imprisonment moral interaction. The
/// guard is the actor and the pawn is the target.
/// </summary>
public class AttemptedImprisonmentInformation : Information
{
    public PawnContext pawn { get; private set; }
    public PawnContext guard { get; private set; }

    /// <summary>
    /// Resolved by key on every access.
    /// </summary>
    public MoralInteractionType interactionType =>
        Manager<InformationManager>.Instance.GetMoralInteractionType(
            "Oct.Information.MoralInteraction.AttemptedToImprison");

    public AttemptedImprisonmentInformation(PawnContext pawn, PawnContext guard)
    {
        this.pawn = pawn;
        this.guard = guard;
        InformSubjects();
        InformNearby(pawn.pawn);
    }

    public AttemptedImprisonmentInformation(OctSaveInitializer initializer) : base(initializer)
    {
    }

    protected override void VisitSubjects()
    {
        VisitContextSubject(pawn);
        VisitContextSubject(guard);
    }

    public override InformationReaction GetInitialReaction(Pawn from, ISubject target)
    {
        return interactionType.GetReaction(from, target, guard, pawn);
    }

    public override string GetLines(Pawn speaker, Pawn listener, OctScriptContext context = null)
    {
        return interactionType.GetLines(speaker, listener, guard.pawn, pawn.pawn);
    }

    public override string GetDetails(Pawn speaker, Pawn listener, OctScriptContext context = null)
    {
        return interactionType.GetDetails(speaker, listener, guard.pawn, pawn.pawn);
    }
}
