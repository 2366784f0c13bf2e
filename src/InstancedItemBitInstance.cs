/*
 * Holds one rolled bit for an item slot: the bit, its substance, inlay and two colors, and any
 * secondary substances with their rolled colors. RollBits builds it with the constructor and then
 * adds every secondary substance of the bit. The save-load constructor sets nothing, so every
 * member keeps its default.
 */
using System.Collections.Generic;
using UnityEngine;

public class InstancedItemBitInstance
{
    public InstancedItemBit bit { get; private set; }
    public InstancedItemSubstance substance { get; private set; }
    public InstancedItemBitInlay inlay { get; private set; }
    public Color primaryColor { get; private set; }
    public Color secondaryColor { get; private set; }
    public List<InstancedItemBitInstanceSecondarySubstance> secondarySubstances { get; private set; }

    public InstancedItemBitInstance(InstancedItemBit bit, InstancedItemSubstance substance, InstancedItemBitInlay inlay, Color primaryColor, Color secondaryColor)
    {
        this.bit = bit;
        this.substance = substance;
        this.inlay = inlay;
        this.primaryColor = primaryColor;
        this.secondaryColor = secondaryColor;
    }

    /// <summary>
    /// The list is created on the first add, so secondarySubstances stays null for a bit with no
    /// secondary substances.
    /// </summary>
    public void AddSecondarySubstance(InstancedItemSubstance substance, Color color)
    {
        InstancedItemBitInstanceSecondarySubstance secondarySubstance = new InstancedItemBitInstanceSecondarySubstance();

        secondarySubstance.substance = substance;
        secondarySubstance.color = color;

        if (secondarySubstances == null)
        {
            secondarySubstances = new List<InstancedItemBitInstanceSecondarySubstance>();
        }

        secondarySubstances.Add(secondarySubstance);

    }

    public InstancedItemBitInstance(OctSaveInitializer initializer)
    {

    }

}
