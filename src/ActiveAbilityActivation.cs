/*
 * Cooldown-based activation for actively used abilities; it adds no behavior of its own.
 */
using UnityEngine;

public class ActiveAbilityActivation : CooldownAbilityActivation
{
    public ActiveAbilityActivation(Ability ability) : base(ability)
    {
        
    }

    public ActiveAbilityActivation(OctSaveInitializer initializer) : base(initializer)
    {

    }
}
