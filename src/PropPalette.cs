/*
 * Holds a named list of colors; both the name and the list can be set only inside this class.
 */
using UnityEngine;
using System.Collections.Generic;

public class PropPalette : OctDatGlobal
{
    public string name { get; private set; }
    public List<Color> colors
    {
        get;
        private set;
    } = new List<Color>();

    public PropPalette(OctDatGlobalInitializer initializer) : base(initializer)
    {

    }
}
