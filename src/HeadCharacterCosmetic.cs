/*
 * Skinned cosmetic that also carries a head scale vector.
 */
using UnityEngine;

public class HeadCharacterCosmetic : SkinnedCharacterCosmetic
{
    public Vector3 headScale;

    public HeadCharacterCosmetic (OctDatGlobalInitializer initializer) : base(initializer) {}
}
