/*
 * Cooldown activation for a ranged spell attack that requires enough Mana to activate and shows
 * its mana cost. Activate is inherited, so the timing comes from the cooldown base class.
 */
using UnityEngine;

public class SpellRangedAttackAbilityActivation : CooldownAbilityActivation
{
    public SpellRangedAttackAbilityActivationType spellAttack { get { return ability.type.activation as SpellRangedAttackAbilityActivationType; } }

    public SpellRangedAttackAbilityActivation(Ability ability) : base(ability)
    {

    }

    public SpellRangedAttackAbilityActivation(OctSaveInitializer initializer) : base(initializer)
    {

    }

    public override bool CanActivate()
    {
        float manaRemaining = ability.abilities.character.stats.GetStatValue("Mana");
        // Example: 5 mana left against a cost of 8 refuses activation.
        if (manaRemaining < spellAttack.mana)
            return false;

        return base.CanActivate();
    }

    public override string Cost()
    {
        return Mathf.RoundToInt(spellAttack.mana).ToString();
    }
    public override Color CostColor()
    {
        return AbilityUIAssets.Instance.manaColor;
    }
}
