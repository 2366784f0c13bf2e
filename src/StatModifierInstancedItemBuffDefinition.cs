/*
 * Buff data naming a target stat, its display abbreviation and the modifier range that RollBuffs
 * lerps by points.
 */
using UnityEngine;

public class StatModifierInstancedItemBuffDefinition : InstancedItemBuffDefinition
{
    public string statName;
    public string abbreviation;
    public float modifierMin;
    public float modifierMax;

    public StatModifierInstancedItemBuffDefinition(OctDatGlobalInitializer initializer) : base (initializer)
    {

    }
}
