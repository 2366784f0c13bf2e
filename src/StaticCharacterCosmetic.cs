/*
 * Static cosmetic data holding per-bone offsets, which static cosmetic behaviours look up by bone
 * name.
 */
using UnityEngine;
using System.Collections.Generic;

public class StaticCharacterCosmetic : CharacterCosmetic {
    public List<StaticCharacterCosmeticTransform> boneTransforms = new List<StaticCharacterCosmeticTransform>();

    public StaticCharacterCosmetic(OctDatGlobalInitializer initializer) : base(initializer) {
    }
}
