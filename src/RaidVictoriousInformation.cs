/*
 * Records that a raiding side beat the raided kingdom. Opinion reactions come from the shared
 * "SuccessfullyRaided" moral interaction, with the raider and raidee as the two parties.
 */
using UnityEngine;

public class RaidVictoriousInformation : RaidOutcomeInformation {

    public RaidVictoriousInformation(RaidInformation raid) : base(raid) {
    }

    public RaidVictoriousInformation(OctSaveInitializer initializer) : base(initializer) {
    }

    /// <summary>
    /// This is looked up by key on each access and is not cached.
    /// </summary>
    public MoralInteractionType interactionType {
        get {
            return Manager<InformationManager>.Instance.GetMoralInteractionType("Oct.Information.MoralInteraction.SuccessfullyRaided");
        }
    }

    public override InformationReaction GetInitialReaction(Pawn from, ISubject target) {
        return interactionType.GetReaction(from, target, raid.raider, raid.raidee);
    }

    public override string GetDetails(Pawn speaker, Pawn listener, OctScriptContext context = null) {
        if (raid.raider.kingdom != null) {
            // When the script context's "taleRaid" is this raid, the raidee is left out, because
            // the surrounding tale already names it.
            if (context != null && context.GetValue("taleRaid") as RaidInformation == raid) {
                return raid.raider.kingdom.GetName() + " were victorious";
            }
            return raid.raider.kingdom.GetName() + " were victorious over " + raid.raidee.kingdom.GetName();
        } else {
            return raid.raider.pawn.GetName() + "'s party was victorious over " + raid.raidee.kingdom.GetName();
        }
    }

}
