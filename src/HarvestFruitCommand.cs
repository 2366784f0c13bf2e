/*
 * Farming version of fruit picking. It reports the Farming skill and uses the fruit stage's item
 * type name in its status text and command noun.
 */
using UnityEngine;

public class HarvestFruitCommand : PickFruitCommand
{
    public override string RelevantSkill()
    {
        return "Farming";
    }

    public HarvestFruitCommand(OctSaveInitializer initializer) : base(initializer)
    {
    }

    public HarvestFruitCommand(Actor owner, FruitFacet target) : base(owner, target)
    {
    }

    public override string ToString()
    {
        if(target != null)
        {
            var stage = target.stage;

            if (stage != null)
            {
                if(stage.itemType != null)
                {
                    return "Harvesting " + stage.itemType.name;
                }
            }
        }

        return "Harvesting";
    }

    /// <summary>
    /// Returns the item type name of the current stage if there is one, otherwise the default noun
    /// passed in by the caller.
    /// </summary>
    public override string GetCommandNoun(string defaultNoun)
    {
        if(target != null)
        {
            FruitStage stage;
            if ((stage = target.stage) != null)
            {
                return stage.itemType.name;
            }
        }

        return defaultNoun;
    }
}
