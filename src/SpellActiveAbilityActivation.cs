/*
 * Cooldown activation that also costs mana: it needs enough Mana to activate, deducts it after the
 * base timing is set, and shows the cost in the mana color.
 */
using UnityEngine;

public class SpellActiveAbilityActivation : ActiveAbilityActivation
{
    public SpellActiveAbilityActivationType spellType { get { return ability.type.activation as SpellActiveAbilityActivationType; } }

    public SpellActiveAbilityActivation(Ability ability) : base(ability)
    {

    }

    public SpellActiveAbilityActivation(OctSaveInitializer initializer) : base(initializer)
    {

    }

    public override bool CanActivate()
    {
        float manaRemaining = ability.abilities.character.stats.GetStatValue("Mana");
        // Checked before the base rules, so a character short on mana is refused even when off
        // cooldown.
        if (manaRemaining < spellType.mana)
            return false;

        return base.CanActivate();
    }

    public override string Cost()
    {
        return Mathf.RoundToInt(spellType.mana).ToString();
    }
    public override Color CostColor()
    {
        return AbilityUIAssets.Instance.manaColor;
    }

    public override bool Activate()
    {
        base.Activate();

        ability.abilities.character.stats.DeltaStat("Mana", -spellType.mana);

        return true;
    }
}
