/*
 * Mining version of the gather command. For the player's faction, it puts the mining icon on its
 * target when created and again after loading, because the save constructor adds no icon.
 */
using UnityEngine;

public class GatherStoneCommand : GatherGatherableCommand
{
    public override string RelevantSkill()
    {
        return "Mining";
    }
    
    public GatherStoneCommand(Actor owner, TerrainGatherableActor target) : base(owner, target)
    {
        if(Manager<FactionManager>.Instance.IsPlayerFaction(faction))
        {
            AddIconToTarget("Oct.Commands.Icons.Mining", target);
        }
    }

    public GatherStoneCommand(OctSaveInitializer initializer) : base(initializer)
    {
    }

    public override void PostLoad()
    {
        base.PostLoad();

        if (Manager<FactionManager>.Instance.IsPlayerFaction(faction))
        {
            AddIconToTarget("Oct.Commands.Icons.Mining", target);
        }
    }
}
