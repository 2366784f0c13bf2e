/*
 * Component that draws one EffectParticle. SetParticle keeps the two-way link between component
 * and particle consistent. The particle calls UpdateParameters every tick: it keeps a private
 * material whose shader follows the actor's writeAndIgnoreDepth, copies position and rotation, and
 * evaluates the emitter's scale and color keyframes at particle.t. OnDestroy unlinks the particle
 * and frees the material.
 */
using UnityEngine;

public class EffectParticleBehavior : MonoBehaviour {
	public EffectParticle particle { get; private set; }
	public void SetParticle(EffectParticle particle) {
		// The previous particle is unlinked first so it no longer points at this component.
		if (this.particle != null) {
			this.particle.SetBehavior(null);
		}

		this.particle = particle;

		if (this.particle != null) {
			this.particle.SetBehavior(this);
		}
	}

	public Renderer renderer { get; private set; }
	public Material material { get; private set; }

	public void OnDestroy() {
		SetParticle(null);

		if (material != null) {
			Destroy(material);
		}
	}

	public virtual void UpdateParameters() {
		EffectEmitterType type = particle.emitter.type;

		Shader useShader = particle.emitter.actor.writeAndIgnoreDepth ? ManagerBehavior.Instance.ImageEffectWriteAndIgnoreDepthShader : ManagerBehavior.Instance.ImageEffectShader;
		
		// The material is rebuilt only when it is missing or the shader must change; a material
		// being replaced was created here, so it is destroyed.
		if (material == null || material.shader != useShader) {
			renderer = GetComponentInChildren<Renderer>();

			if (material != null) {
				Destroy(material);
			}

			if (useShader == ManagerBehavior.Instance.ImageEffectWriteAndIgnoreDepthShader) {
				material = new Material(useShader);
			} else {
				material = new Material(useShader);
			}
			renderer.sharedMaterial = material;

            ImageEffectEmitterType imageTypeCheck = particle.emitter.type as ImageEffectEmitterType;
            if (imageTypeCheck != null) {
                // Image emitters apply their texture tiling only when the material is built.
                material.mainTextureScale = imageTypeCheck.tiling;
            }
		}

		// build
		transform.localPosition = particle.position;
		transform.localRotation = particle.rotation;

		if (type.scale.Count > 0) {
			float lastKeyTime = 0.0f;
			int lastKeyIndex = 0;
			float nextKeyTime = 0.0f;
			int nextKeyIndex = 0;
			float r = 0.0f;

			// Scans keys from index 1 and stops at the first key later than t, treating key 0 as
			// the start. Example: keys (0, 1) and (1, 3) with t 0.5 give r 0.5 and a factor of 2.
			// Past the last key both indices point at it and the last value holds.
			for (int i = 1; i < type.scale.Count; ++i) {
				float time = type.scale[i].time;
				if (time <= particle.t) {
					lastKeyIndex = i;
					nextKeyIndex = i;
					nextKeyTime = lastKeyTime = time;
				} else {
					nextKeyTime = time;
					nextKeyIndex = i;
					break;
				}
			}

			// When the bracketing times are equal, r stays 0, which avoids a divide by zero.
			if (nextKeyTime > lastKeyTime) {
				r = (particle.t - lastKeyTime) / (nextKeyTime - lastKeyTime);
			}

			float scaleFloat = Mathf.Lerp(type.scale[lastKeyIndex].value, type.scale[nextKeyIndex].value, r);
			transform.localScale = particle.scale * scaleFloat;
		} else {
			transform.localScale = particle.scale;
		}

		// The color uses the same key search; with no keys the particle is white.
		if (type.color.Count > 0) {
			float lastKeyTime = 0.0f;
			int lastKeyIndex = 0;
			float nextKeyTime = 0.0f;
			int nextKeyIndex = 0;
			float r = 0.0f;

			for (int i = 1; i < type.color.Count; ++i) {
				float time = type.color[i].time;
				if (time <= particle.t) {
					lastKeyIndex = i;
					nextKeyIndex = i;
					nextKeyTime = lastKeyTime = time;
				} else {
					nextKeyTime = time;
					nextKeyIndex = i;
					break;
				}
			}

			if (nextKeyTime > lastKeyTime) {
				r = (particle.t - lastKeyTime) / (nextKeyTime - lastKeyTime);
			}

			material.color = Color.Lerp(type.color[lastKeyIndex].value, type.color[nextKeyIndex].value, r);
		} else {
			material.color = Color.white;
		}
	}
}
