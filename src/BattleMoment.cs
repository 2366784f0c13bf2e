/*
 * Takes a party from the script context, ends its current quest and sends it on a RaidQuest from
 * its own kingdom's ruler against the player kingdom's ruler. Tick ends the moment when the party
 * disbands or the raid reaches its Returning state.
 */
using UnityEngine;
using Pathfinding;
using UnityEngine.AI;
using UnityEngine.SceneManagement;

public class BattleMoment : Moment
{
    public BattleMomentType battleType => type as BattleMomentType;
    public Party party { get; private set; }
    public RaidQuest raid { get; private set; }

    public BattleMoment(MomentType type, OctScriptContext context) : base(type, context)
    {
        // The type's partyKey names the context value. If no party is found the moment ends at
        // once and no raid is created.
        party = context.GetValue<Party>(battleType.partyKey);
        if (party == null) {
            End();
            return;
        }

        if (battleType.moralInteraction != null) {
            MoralInteractionInformation information = new MoralInteractionInformation(context.GetValue<Pawn>(battleType.moralInteracterKey), context.GetValue<Pawn>(battleType.moralInteracteeKey), context.GetValue<Pawn>(battleType.moralOpposeeKey), battleType.moralInteraction);
        }
        // The party must already have a quest here, because it is ended before the raid is
        // created.
        party.quest.End();

        //Attack Enemy Kingdom
        raid = new RaidQuest(party.leader.title.kingdom.ruler, Manager<KingdomManager>.Instance.playerKingdom.ruler, party, null);
    }

    public BattleMoment(OctSaveInitializer initializer) : base(initializer)
    {
    }

    public override void Tick(float dt)
    {
        base.Tick(dt);
        // Disbanding is checked before the raid state, so a disbanded party ends the moment
        // without reading the raid.
        if (party.disbanded) {
            End();
            return;
        }
        if (raid.state == RaidQuest.State.Returning) {
            End();
            return;
        }
    }
}
