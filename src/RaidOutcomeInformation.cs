/// <summary>
/// Base for raid outcomes. It attaches itself to the raid through SetOutcome, then informs the
/// subjects and the raided pawn's place. The raid is reported as implied information.
/// </summary>
public class RaidOutcomeInformation : Information
{
    public            RaidInformation raid { get; private set; }
    public RaidOutcomeInformation(RaidInformation raid) {
        this.raid = raid;
        raid.SetOutcome(this);
        
        InformSubjects();
        // Informs the raided side's place, not the raider's.
        if (raid.raidee.pawn.place != null) {
            InformPlace(raid.raidee.pawn.place);
        }
    }
    
    public RaidOutcomeInformation(OctSaveInitializer initializer) : base(initializer) {
        
    }
    
    protected override void VisitSubjects() {
        VisitContextSubject(raid.raider);
        VisitContextSubject(raid.raidee);
        VisitSubject(raid.war);
        // Covers every participant registered with the raid at the time of the visit.
        foreach (var participant in raid.participants) {
            VisitContextSubject(participant.participant);
        }
    }

    public override void VisitImplied(InformationVisitor visitor) {
        base.VisitImplied(visitor);
        visitor(raid);
    }
}
