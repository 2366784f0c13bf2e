/*
 * Data for a rollable buff; each one not built for defaults registers with ItemManager, and weight
 * drives its chance in RollBuffs.
 */
using System.Collections.Generic;
using UnityEngine;

public class InstancedItemBuffDefinition : OctDatGlobal 
{
    public new string name;

    public List<string> nouns;
    public List<string> verbs;

    public string description;

    public float weight = 1.0f;

    public InstancedItemBuffDefinition(OctDatGlobalInitializer initializer) : base (initializer)
    {
        if (!initializer.forDefaults)
        {
            Manager<ItemManager>.Instance.AddBuffType(this);
        }
    }
}
