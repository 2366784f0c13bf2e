/// <summary>
/// Records one pawn's part in a raid and links itself into that raid's participant list, which
/// RaidOutcomeInformation later visits. Members of the raided kingdom react with fixed resentment.
/// Everyone else is judged through the ParticipatedInRaidOf moral interaction, with the participant
/// and the raided side as its two parties. The raid is reported as implied information, and the
/// text is shortened when told within a tale about the same raid.
/// </summary>
public class ParticipatedInRaidInformation : Information
{
    /// <summary>
    /// The participant themself
    /// </summary>
    public PawnContext participant { get; private set; }
    /// <summary>
    /// The raid that the pawn participated in.
    /// </summary>
    public RaidInformation raid { get; private set; }
    
    /// <summary>
    /// The moral interaction type is looked up from the InformationManager by key on every access.
    /// </summary>
    public MoralInteractionType interactionType => Manager<InformationManager>.Instance.GetMoralInteractionType("Oct.Information.MoralInteraction.ParticipatedInRaidOf");

    public ParticipatedInRaidInformation(PawnContext participant, RaidInformation raid) {
        this.participant = participant;
        this.raid = raid;
        
        // Registration with the raid happens before informing subjects, so the raid's list already
        // holds this participant.
        raid.AddParticipant(this);
        
        // Opinion-based transfers stay blocked for the rest of the constructor, across
        // InformSubjects and InformPlace.
        using var block = Manager<KingdomManager>.Instance.BlockOpinionBasedTransfers();
        
        InformSubjects();
        if (participant.pawn.place != null) {
            InformPlace(participant.pawn.place);
        }
    }

    public ParticipatedInRaidInformation(OctSaveInitializer initializer) : base(initializer) {
        
    }

    protected override void VisitSubjects() {
        VisitContextSubject(participant);
        VisitContextSubject(raid.raider);
        VisitContextSubject(raid.raidee);
        VisitSubject(raid);
        VisitSubject(raid.war);
    }

    /// <summary>
    /// Titled members of the raided kingdom at Serf or above resent the participant most: -0.25
    /// toward the pawn, -0.0625 toward its ruler and kingdom. Everyone else follows the shared
    /// moral interaction rules.
    /// </summary>
    public override InformationReaction GetInitialReaction(Pawn from, ISubject target) {
        if (from.title.type >= PawnTitleType.Serf  && from.title.kingdom == raid.raidee.kingdom) {
            if (target == participant.pawn) {
                return new InformationReaction(-0.5f * 0.5f, 0f);
            }
            if (target == participant.ruler) {
                return new InformationReaction(-0.5f * 0.125f, 0f);
            }

            if (target == participant.kingdom) {
                return new InformationReaction(-0.5f * 0.125f, 0f);
            }

            // Raided-kingdom hearers get no reaction toward any other target, instead of falling
            // through to the moral rules.
            return InformationReaction.None;
        }

        return interactionType.GetReaction(from, target, participant, raid.raidee);
    }

    public override string GetDetails(Pawn speaker, Pawn listener, OctScriptContext context = null) {
        
        // RaidInformation.GetDetails stores itself under "taleRaid". When that is this raid, the
        // raided kingdom is left out because it has already been named.
        if (context != null && (context.GetValue("taleRaid") as RaidInformation) == raid) {
            return NameVariant(speaker, listener, participant.pawn, "I", "You", "{subject}") + " participated";
        }
        
        return NameVariant(speaker, listener, participant.pawn, "I", "You", "{subject}") + " participated in raid of " + raid.raidee.kingdom.GetName();
    }
    
    public override void VisitImplied(InformationVisitor visitor) {
        base.VisitImplied(visitor);
        visitor(raid);
    }
}
