/// <summary>
/// Records that a ruler gave a belonging to a pawn. The belonging's prestige for the owner is
/// captured at creation, and every reaction is based on that stored number. The owner reacts toward
/// its ruler and kingdom by the worth of that prestige. The ruler reacts only through a positive
/// opinion of the owner.
/// </summary>
public class BelongingGivenInformation : Information
{
    public PawnContext owner { get; private set; }
    public BelongingFacet belonging { get; private set; }
    public float prestige { get; private set; }

    public BelongingGivenInformation(PawnContext owner, BelongingFacet belonging)
    {
        this.owner = owner;
        this.belonging = belonging;
        prestige = belonging.GetPrestige(owner.pawn, false);
        InformSubjects();
    }

    public BelongingGivenInformation(OctSaveInitializer initializer) : base(initializer)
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
            // A ruler giving to itself weighs the gift at 0.75; any other owner weighs it at 0.5.
            var mult = from == owner.ruler ? 0.75f : 0.5f;
            var value = belonging.GetPrestigeValue(owner.pawn.character, prestige);
            if (target == owner.ruler)
                return new InformationReaction(value * mult);
            if (target == owner.kingdom)
                return new InformationReaction(value * mult);
        }
        else if (from == owner.ruler)
        {
            var value = belonging.GetPrestigeValue(owner.pawn.character, prestige);
            // The opinion is floored at 0, so giving to someone the ruler dislikes never feels
            // bad. Value 0.4 with opinion 0.5 gives 0.05.
            if (target == owner.ruler)
                return new InformationReaction(value * 0.25f * UnityEngine.Mathf.Max(from.GetOpinionValue(owner.pawn), 0f));
            if (target == owner.kingdom)
                return new InformationReaction(value * 0.25f * UnityEngine.Mathf.Max(from.GetOpinionValue(owner.pawn), 0f));
        }
        
        return InformationReaction.None;
    }
    
    public override string GetDetails(Pawn speaker, Pawn listener, OctScriptContext context = null)
    {
        return NameVariant(speaker, listener, owner.ruler, "I", "You", "{subject}") + 
               " gave " +
               belonging.GetName() +
               " to " +
               NameVariant(speaker, listener, owner.pawn, "me", "you", "{subject}");
    }
    
    public override float MemoryDurationMultiplier(Pawn to)
    {
        return 0.5f;
    }
}
