/*
 * Holds the prefab a grave uses once it contains a corpse.
 */
using UnityEngine;
public class GraveFilledVariant : OctDatGlobal
{
    public PropBehavior prefab;

    public GraveFilledVariant(OctDatGlobalInitializer initializer) : base(initializer)
    {
    }
}
