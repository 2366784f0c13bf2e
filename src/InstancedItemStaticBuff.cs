/*
 * Static buffs an item type always grants while equipped; the stat-modifier variant carries the
 * stat name and the amount that Equipped adds to the owner.
 */
using UnityEngine;

public class InstancedItemStaticBuff : OctDatGlobal 
{
    public bool good = true;

    public InstancedItemStaticBuff(OctDatGlobalInitializer initializer) : base (initializer) { }
}

public class StatModifierInstancedItemStaticBuff : InstancedItemStaticBuff
{
    public string statName;
    public float modifier;

    public StatModifierInstancedItemStaticBuff(OctDatGlobalInitializer initializer) : base (initializer) { }

    /// <summary>
    /// Positive amounts get a "+" prefix.
    /// </summary>
    public override string ToString()
    {
        if (modifier > 0)
        {
            return "+" + modifier + " " + statName;
        }

        return "-" + modifier + " " + statName;
    }
}
