/// <summary>
/// Records a ruler's failed attempt to take something from a pawn. The item is either a specific
/// belonging or a stacked item type, and each creating constructor sets just one of the two. Only
/// the owner's context subjects are informed. The owner reacts with a small fixed dislike and the
/// ruler has no reaction. Everyone else judges through the tried-to-take moral interaction.
/// </summary>
public class BelongingTakingRefusedInformation : Information
{
    public PawnContext owner { get; private set; }
    public BelongingFacet belonging { get; private set; }
    public StackedItemType stackType { get; private set; }

    public MoralInteractionType interactionType =>
        Manager<InformationManager>.Instance.GetMoralInteractionType(
            "Oct.Information.MoralInteraction.TriedToTakeBelonging");

    public BelongingTakingRefusedInformation(PawnContext owner, BelongingFacet belonging)
    {
        this.owner = owner;
        this.belonging = belonging;
        InformSubjects();
    }

    public BelongingTakingRefusedInformation(PawnContext owner, StackedItemType stackType)
    {
        this.owner = owner;
        this.stackType = stackType;
        InformSubjects();
    }

    public BelongingTakingRefusedInformation(OctSaveInitializer initializer) : base(initializer)
    {
    }

    protected override void VisitSubjects()
    {
        VisitContextSubject(owner);
    }

    public override InformationReaction GetInitialReaction(Pawn from, ISubject target)
    {
        if (from == owner.pawn)
        {
            // -0.0625 toward both ruler and kingdom, whatever the item was.
            if (target == owner.ruler)
                return new InformationReaction(-0.25f * 0.25f);
            if (target == owner.kingdom)
                return new InformationReaction(-0.25f * 0.25f);
        }
        else if (from != owner.ruler)
        {
            return interactionType.GetReaction(from, target, (PawnContext)owner.ruler, (PawnContext)owner.pawn);
        }
        
        return InformationReaction.None;
    }

    public override string GetDetails(Pawn speaker, Pawn listener, OctScriptContext context = null)
    {
        // A null belonging means the stacked-item constructor was used, so the stack type supplies
        // the item name.
        if (belonging != null)
        {
            return NameVariant(speaker, listener, owner.ruler, "I", "You", "{subject}") +
                   " tried to take " +
                   belonging.GetName() +
                   " from " +
                   NameVariant(speaker, listener, owner.pawn, "me", "you", "{subject}");
        }

        return NameVariant(speaker, listener, owner.ruler, "I", "You", "{subject}") +
               " tried to take " +
               stackType.GetName() +
               " from " +
               NameVariant(speaker, listener, owner.pawn, "me", "you", "{subject}");
    }
}
