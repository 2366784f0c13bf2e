/*
 * Defines one bit slot: the half-open quality window it can fill in, candidate bits, and a fill
 * chance lerped across that window.
 */
using System.Collections.Generic;
using UnityEngine;

public class InstancedItemBitSlot : OctDatGlobal 
{
    public InstancedItemType itemType;

    public new string name;

    public float minQuality;
    public List<InstancedItemBit> bits = new List<InstancedItemBit>();

    public float chanceFrom = 1;
    public float chanceTo = 1;

    /// <summary>
    /// RollBits caps this at 1 when interpolating, so leaving it unbounded still gives a full
    /// chanceFrom-to-chanceTo range.
    /// </summary>
    public float maxQuality = float.MaxValue;

    public InstancedItemBitSlot(OctDatGlobalInitializer initializer) : base (initializer) { }
}
