/*
 * Activation that keeps every base default: no gating, cost or timing.
 */
using UnityEngine;

public class PassiveAbilityActivation : AbilityActivation
{
    public PassiveAbilityActivation(Ability ability) : base(ability)
    {
    }

    public PassiveAbilityActivation(OctSaveInitializer initializer) : base(initializer)
    {

    }
}
