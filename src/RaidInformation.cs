/*
 * Represents a raid by one side on a kingdom, itself a subject that others can hold views about.
 * It collects the participants, deaths and outcome that the related information types register
 * with it. Reactions come entirely from the Raided moral interaction, with raider and raidee as
 * the two parties. GetDetails stores the raid under "taleRaid" in the script context so
 * participant and defeat details told afterward can shorten their wording.
 */
using System.Collections.Generic;

public class RaidInformation : SubjectInformation
{
    /// <summary>
    /// The <see cref="PawnContext"/> of the pawn who initiated the raid.
    /// </summary>
    public PawnContext raider { get; private set; }
    /// <summary>
    /// The <see cref="PawnContext"/> of the pawn who was being raided.
    /// </summary>
    public PawnContext raidee { get; private set; }
    /// <summary>
    /// The reason for the raid.
    /// </summary>
    public WarInformation war { get; private set; }

    /// <summary>
    /// Looked up by key on every access.
    /// </summary>
    public MoralInteractionType interactionType => Manager<InformationManager>.Instance.GetMoralInteractionType("Oct.Information.MoralInteraction.Raided");
    
    /// <summary>
    /// Filled by ParticipatedInRaidInformation's constructor through AddParticipant, and read by
    /// RaidOutcomeInformation when it visits subjects.
    /// </summary>
    public List<ParticipatedInRaidInformation> participants { get; private set; } = new List<ParticipatedInRaidInformation>();
    public List<KilledInformation> deaths { get; private set; } = new List<KilledInformation>();

    public void AddParticipant(ParticipatedInRaidInformation participant) {
        participants.Add(participant);
    }

    public void AddDeath(KilledInformation death) {
        deaths.Add(death);
    }

    public RaidOutcomeInformation outcome { get; private set; }
    public void SetOutcome(RaidOutcomeInformation outcome) {
        this.outcome = outcome;
    }
    
    public RaidInformation(PawnContext raider, PawnContext raidee, WarInformation war) {
        this.raider = raider;
        this.raidee = raidee;
        this.war    = war;

        // Opinion-based transfers stay blocked for the rest of the constructor.
        using var block = Manager<KingdomManager>.Instance.BlockOpinionBasedTransfers();
        
        InformSubjects();
        if (raider.pawn.place != null) {
            InformPlace(raider.pawn.place);
        }
    }
    
    public RaidInformation(OctSaveInitializer initializer) : base(initializer) {
        
    }
    
    protected override void VisitSubjects() {
        VisitContextSubject(raider);
        VisitContextSubject(raidee);
        VisitSubject(war);
        // The raid counts among its own subjects, so it can itself be the target of views.
        VisitSubject(this);
    }

    public override InformationReaction GetInitialReaction(Pawn from, ISubject target) {
        return interactionType.GetReaction(from, target, raider, raidee); 
    }

    public override void VisitImplied(InformationVisitor visitor) {
        base.VisitImplied(visitor);
        // war may be null, and is skipped here when it is.
        if (war != null) {
            visitor(war);
        }
    }

    public override void VisitDetails(InformationVisitor visitor) {
        base.VisitDetails(visitor);
        // The outcome is visited first, then each recorded death in the order added.
        visitor(outcome);
        foreach (var death in deaths) {
            visitor(death);
        }
    }

    public override string GetDetails(Pawn speaker, Pawn listener, OctScriptContext context = null) {
        if (context != null) {
            // Read by ParticipatedInRaidInformation and RaidDefeatedInformation to drop names
            // already given.
            context.SetValue("taleRaid", this);
        }

        // Null speakers or listeners yield null kingdoms, which leaves only the third-person
        // phrasing applicable.
        var speakerKingdom  = speaker?.title.kingdom;
        var listenerKingdom = listener?.title.kingdom;
        if (raider.kingdom != null) {
            return SubjectVariant(speakerKingdom, listenerKingdom, raider.kingdom, "We", "You", "{subject}") + " raided " +
                   SubjectVariant(speakerKingdom, listenerKingdom, raidee.kingdom, "us", "you", "{subject}") + YearString(context);
        } else {
            return raider.pawn.GetName() + "'s party raided " +
                   SubjectVariant(speakerKingdom, listenerKingdom, raidee.kingdom, "us", "you", "{subject}") + YearString
                       (context);
        }
    }

    /// <summary>
    /// A raid with a raider kingdom is named kingdom-to-kingdom; otherwise it is named after the
    /// raider's party. The year uses no context.
    /// </summary>
    public override string GetName() {
        if (raider.kingdom != null) {
            return raider.kingdom.GetName() + " raid of " + raidee.kingdom.GetName() + YearString(null); 
        }else {
            return raider.pawn.GetName() + "'s party's raid of " + raidee.kingdom.GetName() + YearString(null);
        }
    }
}
