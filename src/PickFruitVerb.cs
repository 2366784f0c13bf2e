/*
 * Harvests fruit from a foliage actor in timed attempts, using Farming when the foliage belongs to
 * a farm and Foraging otherwise for the timing, success and yield rolls. Each success picks up to
 * 10 fruit and drops a stack sized by the stage yield and a yield roll. The verb ends only when
 * the fruit target is destroyed or has no stage.
 */
using UnityEngine;

public class PickFruitVerb : Verb
{
    private FruitFacet target;
    private Foliage foliage;
    private TimeStamp timeToPick;

    public PickFruitVerb(OctSaveInitializer initializer)
        : base(initializer)
    {
    }

    public PickFruitVerb(FruitFacet target)
    {
        this.target = target;
    }
    
    private string Attribute()
    {
        if (foliage.farm == null)
        {
            return "Foraging";
        }

        return "Farming";
    }

    // Called whenever we are assigned a new verb to execute
    protected override void Assigned(Verb previousVerb)
    {
        base.Assigned(previousVerb);
        
        executor.character.SetForward((target.actor.pos - executor.actor.pos).normalized, false);
        
        // Attribute reads foliage, so it must be assigned here before RollRate below calls
        // Attribute.
        foliage = (Foliage)target.actor;
        
        var character = (Character)executor.actor;
        character.inventory.StowAll();
        
        character.animations.PlayAnimation("Armature|Pick", 1.0f);
        timeToPick = RollRate(Attribute(), 2.0f);
    }

    // Called every frame to let the verb act
    public override void Tick(float dt)
    {
        base.Tick(dt);

        if (target.destroyed || target.stage == null)
        {
            // Some one else harvested the fruit before us?
            Complete();
            return;
        }

        if (Manager<TimeManager>.Instance.seconds >= timeToPick)
        {
            timeToPick = RollRate(Attribute(), 2.0f);
            
            var character = (Character)executor.actor;
            if (character.SuccessRoll(Attribute()))
            {
                // Stage and farm are read before PickFruit, so the yield, item type and log
                // wording come from the state at the time of picking.
                var stage = target.stage;
                var farm = foliage.farm;
                
                var pos = target.actor.pos;
                var n = Mathf.Min(10, target.fruit);
                target.PickFruit(n);
                // Example: 10 fruit at a yield of 0.5 with a roll of 1.2 gives RoundToInt(6.0) = 6
                // items.
                var count = Mathf.RoundToInt((n * stage.@yield) * character.DistributedYieldRoll(Attribute(), stage.harvestDifficulty));
                // Rounding can give zero, in which case nothing is dropped but the success
                // experience is still awarded.
                if (count > 0)
                {
                    var ignorePropCheckForPlopDrop = Ignored.No;
                    
                    Manager<ItemManager>.Instance.DropStack(
                        pos,
                        stage.itemType,
                        count,
                        1.0f,
                        ignorePropCheckForPlopDrop,
                        Log.Added,
                        farm != null ? "harvested" : "foraged");
                }
                
                character.AwardExperience(Attribute(), 2);
            }
            else
            {
                character.AwardExperience(Attribute(), 10.0f / 3);
            }
        }
    }
}
