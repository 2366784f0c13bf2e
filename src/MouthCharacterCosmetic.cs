/*
 * Static cosmetic that adds a flap scale, which defaults to one on every axis.
 */
using UnityEngine;

public class MouthCharacterCosmetic : StaticCharacterCosmetic {
    public Vector3 flapScale {
        get;
        private set;
    } = Vector3.one;

    public MouthCharacterCosmetic(OctDatGlobalInitializer initializer) : base(initializer) {
    }
}
