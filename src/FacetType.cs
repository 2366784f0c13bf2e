/*
 * Data entry naming a facet class and its tick rate, where int.MaxValue means unlimited.
 */
using System;

public class FacetType : OctDatGlobal
{
    public Type facetClass;
    public int ticksPerSecond = int.MaxValue;

    public FacetType(OctDatGlobalInitializer initializer) : base(initializer) { }
}
