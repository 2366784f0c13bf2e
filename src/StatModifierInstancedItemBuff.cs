/*
 * A rolled buff that adds a fixed modifier to one named stat of the character wearing the item.
 * RollBuffs creates it with a modifier interpolated from its definition's min and max. Apply adds
 * the modifier under the item's name and keeps the returned handle; Remove takes back only that
 * handle, so Remove without a prior Apply changes nothing. The modifier doubles as the sort key,
 * so larger buffs are listed first.
 */
using System.Collections.Generic;
using UnityEngine;

public class StatModifierInstancedItemBuff : InstancedItemBuff
{
    public float modifier { get; private set; }
    public StatModifier statModifier { get; private set; }

    public StatModifierInstancedItemBuffDefinition statModifierDefinition { get { return definition as StatModifierInstancedItemBuffDefinition; } }

    public StatModifierInstancedItemBuff(InstancedItem item, StatModifierInstancedItemBuffDefinition definition, float modifier) : base (item, definition)
    {
        this.modifier = modifier;
    }

    public StatModifierInstancedItemBuff(OctSaveInitializer initializer) : base (initializer)
    {

    }

    public override void Apply(Character character)
    {
        base.Apply(character);

        // Called from Equipped; the stored handle is what Remove and RemoveBuffs later undo.
        statModifier = character.stats.AddStatModifier(statModifierDefinition.statName, item.name, modifier, -1.0f);
    }

    public override void Remove(Character character)
    {
        base.Remove(character);

        // Clearing the handle makes a second Remove a no-op.
        if (statModifier != null)
        {
            character.stats.RemoveStatModifier(statModifier);
            statModifier = null;
        }
    }

    public override string ToString()
    {
        if (modifier > 0)
        {
            return "+" + modifier + " " + statModifierDefinition.statName;
        }

        return "-" + modifier + " " + statModifierDefinition.statName;
    }

    /// <summary>
    /// Positive modifiers are drawn in the good UI color and others in the bad one, followed by the
    /// definition's short stat abbreviation.
    /// </summary>
    public override string Abbreviation()
    {
        if (modifier > 0)
        {
            return UIManager.ColorText("+" + modifier.ToString(), ManagerBehavior.Instance.goodUIColor) + statModifierDefinition.abbreviation;
        }

        return UIManager.ColorText("-" + modifier.ToString(), ManagerBehavior.Instance.badUIColor) + statModifierDefinition.abbreviation;
    }
    public override float SortKey() { return modifier; }
}
