/*
 * Foraging version of fruit picking. It reports the Foraging skill, tells the tips manager that a
 * forage action happened, and, for the player's faction, puts a foraging icon on the target's
 * actor.
 */
using UnityEngine;

public class ForageFruitCommand : PickFruitCommand
{
    public override string RelevantSkill()
    {
        return "Foraging";
    }

    public ForageFruitCommand(OctSaveInitializer initializer) : base(initializer)
    {
    }

    public ForageFruitCommand(Actor owner, FruitFacet target) : base(owner, target)
    {
        Manager<TipsManager>.Instance.PerformedAction("Oct.Tips.Foraging.Forage");

        if(Manager<FactionManager>.Instance.IsPlayerFaction(faction))
        {
            AddIconToTarget("Oct.Commands.Icons.Foraging", target.actor);
        }
    }

    public override void PostLoad()
    {
        base.PostLoad();

        // The icon is added again after loading because the save constructor does not add it.
        if (Manager<FactionManager>.Instance.IsPlayerFaction(faction))
        {
            AddIconToTarget("Oct.Commands.Icons.Foraging", target.actor);
        }
    }

    public override string ToString()
    {
        if(target != null && target.stage != null)
        {
            return "Foraging " + target.stage.itemType.name;
        }
        return "Foraging";
    }
}
