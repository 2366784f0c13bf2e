/*
 * A prop type carrying two colour lists, colors and emblemColors, alongside the base PropType
 * data.
 */
using System.Collections.Generic;
using UnityEngine;

public class EmblemPropType : PropType
{
    public List<Color> colors { get; private set; }
    public List<Color> emblemColors { get; private set; }

    public EmblemPropType(OctDatGlobalInitializer initializer) : base(initializer)
    {
    }
}
