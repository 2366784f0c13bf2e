/*
 * Grows the ability's first target foliage each tick until it is mature, then ripens its fruit if
 * it has any, and ends the action as Complete when both are done.
 */
using UnityEngine;

public class GrowFoliageAbilityActionType : AbilityActionType
{
    public float minutesToMaturity;

    public override AbilityAction Begin(Ability ability)
    {
        return new GrowFoliageAbilityAction(this, ability);
    }
}

public class GrowFoliageAbilityAction : AbilityAction
{
    public GrowFoliageAbilityAction(GrowFoliageAbilityActionType growType, Ability ability) : base(growType, ability)
    {
        minutesToMaturity = growType.minutesToMaturity;
    }

    public GrowFoliageAbilityAction(OctSaveInitializer initializer) : base(initializer)
    {

    }

    public float minutesToMaturity { get; private set; }

    public override void Tick(float dt)
    {
        // With no target, a non-foliage target or destroyed foliage, the tick does nothing and the
        // action keeps running.
        Foliage foliage = ability.targets.Count > 0 ? ability.targets[0] as Foliage : null;
        if (foliage != null && !foliage.destroyed)
        {
            FruitFacet fruitFacet = foliage.GetFacet<FruitFacet>();
            if (foliage.maturity < 1)
            {
                // Progress per tick is dt / minutesToMaturity, doubled for fruit-bearing foliage:
                // with 10 minutes and dt 1, that is 0.1, or 0.2 with fruit.
                foliage.Grow(dt / (minutesToMaturity * 1) * (fruitFacet != null ? 2 : 1));
            }
            else
            {
                if (fruitFacet != null)
                {
                    if (fruitFacet.ripeness < 1)
                    {
                        fruitFacet.Grow(dt / (minutesToMaturity * 1) * 2);
                    }
                    else
                    {
                        End(AbilityResolution.Complete);
                    }
                } 
                else
                {
                    End(AbilityResolution.Complete);
                }
            }
        }
    }
}
