/*
 * Marks the ability's first target breach as being sealed by this ability while the action runs.
 * On End the mark is cleared, and the breach is sealed only when the resolution is Complete.
 */
using UnityEngine;

public class SealBreachAbilityActionType : AbilityActionType
{
    public override AbilityAction Begin(Ability ability)
    {
        return new SealBreachAbilityAction(this, ability);
    }
}

public class SealBreachAbilityAction : AbilityAction
{
    public SealBreachAbilityAction(SealBreachAbilityActionType sealType, Ability ability) : base(sealType, ability)
    {
        BreachActor breachActor;
        // If the first target is not a breach, both the constructor and End do nothing.
        if ((breachActor = ability.FirstTarget() as BreachActor) != null)
        {
            breachActor.SetSealing(ability);
        }
    }

    public SealBreachAbilityAction(OctSaveInitializer initializer) : base(initializer)
    {

    }

    public override void End(AbilityResolution resolution)
    {
        BreachActor breachActor;
        if ((breachActor = ability.FirstTarget() as BreachActor) != null)
        {
            breachActor.SetSealing(null);
            if (resolution == AbilityResolution.Complete)
            {
                breachActor.Sealed();
            }
        }

        base.End(resolution);
    }
}
