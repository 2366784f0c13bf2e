/*
 * Emitter type for textured particles. It adds an image, billboard settings and texture tiling.
 * PostInit defaults the prefab and the behavior type before the base class applies its own
 * defaults.
 */
using UnityEngine;

public class ImageEffectEmitterType : EffectEmitterType {
	public OctDatTextureReference image;
	public bool billboard;
	public bool billboardRotation = true;
	public Vector3 billboardOffset = Vector3.zero;
    public Vector3 tiling = Vector3.one;

	public ImageEffectEmitterType(OctDatGlobalInitializer initializer) : base(initializer) {
	}

	public override void PostInit() {
		if (prefab.prefab == null) {
			prefab.prefab = ManagerBehavior.Instance.prefabs[38]; // image effect prefab
		}

		// Set before base.PostInit so the base default of EffectParticleBehavior does not apply.
		if (behaviorType == null) {
			behaviorType = typeof(ImageEffectParticleBehavior);
		}

		base.PostInit();
	}
}
