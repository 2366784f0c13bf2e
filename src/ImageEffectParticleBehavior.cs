/*
 * Draws an image particle. After the base update has placed, scaled and colored the particle, it
 * optionally turns the particle toward the camera and then assigns the emitter's texture.
 */
using UnityEngine;

public class ImageEffectParticleBehavior : EffectParticleBehavior {
	public override void UpdateParameters() {
		base.UpdateParameters();

		ImageEffectEmitterType type = particle.emitter.type as ImageEffectEmitterType;

		if (type.billboard) {
			// The actor's billboardCamera, when set, overrides the main camera.
			Camera camera = CameraController.Instance.camera;
			if (particle.emitter.actor.billboardCamera) {
				camera = particle.emitter.actor.billboardCamera;
			}

			if (camera != null) {
                // Up comes from the particle's own right axis when billboardRotation is set,
                // otherwise from the camera's right. LookRotation uses up as forward and normal as
                // upward, so local up faces the camera, and the offset is applied in that
                // rotation.
                Vector3 normal = camera.transform.position - transform.position;
                Vector3 up = Vector3.Cross(
                    type.billboardRotation ? 
                    Vector3.Cross(normal, transform.rotation * Vector3.right) :
                    -camera.transform.right,
                    normal
                );
                transform.rotation = Quaternion.LookRotation(
                    up,
                    normal
                );
                transform.position += transform.rotation * type.billboardOffset;
            }
		}

		material.mainTexture = type.image.texture;
	}
}
