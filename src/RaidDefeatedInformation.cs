/// <summary>
/// Outcome where the raiders were beaten back. The raiding ruler loses regard for itself and its
/// kingdom, the raided pawn gains regard for its own ruler and kingdom, and others use the
/// DefeatedRaid moral interaction.
/// </summary>
public class RaidDefeatedInformation : RaidOutcomeInformation
{
    public RaidDefeatedInformation(RaidInformation raid) : base(raid) {
    }
    
    public RaidDefeatedInformation(OctSaveInitializer initializer) : base(initializer) {
        
    }
    
    public MoralInteractionType interactionType => Manager<InformationManager>.Instance.GetMoralInteractionType("Oct.Information.MoralInteraction.DefeatedRaid");

    public override InformationReaction GetInitialReaction(Pawn from, ISubject target) {
        // Checked first, so a pawn matching both ruler and raidee takes this branch. Unlisted
        // targets fall through to None.
        if (from == raid.raider.ruler) {
            if (target == raid.raider.ruler) {
                return new InformationReaction(-0.25f, 0f);
            }
            if (target == raid.raider.kingdom) {
                return new InformationReaction(-0.25f, 0f);
            }
        } else if (from == raid.raidee.pawn) {
            if (target == raid.raidee.ruler) {
                // 0.25 * 0.5 * 0.5 * 1.5 = 0.09375 toward each of the raidee's ruler and kingdom.
                return new InformationReaction(0.25f * 0.5f * 0.5f * 1.5f, 0f);
            }
            if (target == raid.raidee.kingdom) {
                return new InformationReaction(0.25f * 0.5f * 0.5f * 1.5f, 0f);
            }
        } else {
            // The raided side is passed first here, the reverse of RaidInformation's
            // raider-then-raidee order.
            return interactionType.GetReaction(from, target, raid.raidee, raid.raider);
        }
        
        return InformationReaction.None;
    }
    
    public override string GetDetails(Pawn speaker, Pawn listener, OctScriptContext context = null) {
        // A raider without a kingdom is described as that pawn's party. Inside a tale of the same
        // raid, the victor is left out.
        if (raid.raider.kingdom != null) {
            if (context != null && (context.GetValue("taleRaid") as RaidInformation) == raid) {
                return raid.raider.kingdom.GetName() + " were defeated";                
            } else { 
                return raid.raider.kingdom.GetName() + " were defeated by " + raid.raidee.kingdom.GetName();
            }
        } else {
            return raid.raider.pawn.GetName() + "'s party was defeated by " + raid.raidee.kingdom.GetName();
        }
    }
}
