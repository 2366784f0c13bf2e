/*
 * Logging version of the gather command. Its skill passes through to the goto and gather verbs.
 * For the player's faction, it puts the logging icon on the target when created and again after
 * loading.
 */
using UnityEngine;

public class GatherWoodCommand : GatherGatherableCommand
{
    public override string RelevantSkill()
    {
        return "Logging";
    }
    
    public GatherWoodCommand(Actor owner, TerrainGatherableActor target) : base(owner, target)
    {
        if(Manager<FactionManager>.Instance.IsPlayerFaction(faction))
        {
            AddIconToTarget("Oct.Commands.Icons.Logging", target);
        }
    }

    public GatherWoodCommand(OctSaveInitializer initializer) : base(initializer)
    {
    }

    public override void PostLoad()
    {
        base.PostLoad();

        if (Manager<FactionManager>.Instance.IsPlayerFaction(faction))
        {
            AddIconToTarget("Oct.Commands.Icons.Logging", target);
        }
    }
}
