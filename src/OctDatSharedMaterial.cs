/*
 * Global definition pairing one material object with a list of names.
 */
using System.Collections.Generic;
using UnityEngine;

public class OctDatSharedMaterial : OctDatGlobal
{
    public OctDatObject material;
    public List<string> names = new List<string>();


    public OctDatSharedMaterial(OctDatGlobalInitializer initializer) : base(initializer)
    {
    }
}
