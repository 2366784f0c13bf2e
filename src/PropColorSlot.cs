/*
 * Binds a named color slot to a palette and to the listed material names, or to every material
 * when all is set.
 */
using UnityEngine;
using System.Collections.Generic;

public class PropColorSlot : OctDatGlobal
{
    public string name;
    public PropPalette palette;
    public List<string> materials = new List<string>();
    public int defaultEntry = -1;
    public bool all;

    public PropColorSlot(OctDatGlobalInitializer initializer) : base(initializer)
    {

    }
}
