/*
 * Applies a stat change while the action runs. For each Character among the targets, a modifier of
 * the stat by delta, labelled with the ability's name, is added through the caster's stats. End
 * removes every kept modifier from its facet.
 */
using System.Collections.Generic;

public class StatModifierAbilityActionType : AbilityActionType
{
    public string stat;
    public float delta;

    public override AbilityAction Begin(Ability ability)
    {
        return new StatModifierAbilityAction(this, ability);
    }
}

public class StatModifierAbilityAction : AbilityAction
{
    List<StatModifier> modifiers = new List<StatModifier>();

    public StatModifierAbilityAction(StatModifierAbilityActionType statModifierType, Ability ability) : base(statModifierType, ability)
    {
        foreach (Actor target in statModifierType.TargetsOf(ability))
        {
            if (target is Character toCharacter)
            {
                // A lifetime of -1 is the value AddModifierFor keeps for removal in End.
                AddModifierFor(ability, statModifierType, toCharacter, -1f);
            }
        }
    }

    public StatModifierAbilityAction(OctSaveInitializer initializer) : base(initializer)
    {

    }

    public override void End(AbilityResolution resolution)
    {
        foreach (StatModifier modifier in modifiers)
        {
            // Modifiers whose facet is gone are skipped.
            if (modifier.facet != null)
            {
                modifier.facet.RemoveStatModifier(modifier);
            }
        }
        modifiers.Clear();

        base.End(resolution);
    }

    void AddModifierFor(Ability ability, StatModifierAbilityActionType statModifierType, Character toCharacter, float lifetime)
    {
        StatModifier modifier = ability.abilities.character.stats.AddStatModifier(statModifierType.stat, ability.type.name + " Ability", statModifierType.delta, lifetime);
        // Only modifiers added with lifetime -1 are kept; any others would not be removed by End.
        if (lifetime == -1f)
        {
            modifiers.Add(modifier);
        }
    }
}
