/*
 * An accent type used as one of a grave's tombstone choices.
 */
using UnityEngine;
public class GraveTombstoneVariant : PropAccentType
{
    public GraveTombstoneVariant(OctDatGlobalInitializer initializer) : base(initializer)
    {
    }
}
