/*
 * One simulated particle. At spawn it samples its initial scale, offset, velocity, rotation and
 * lifetime scale from the emitter type's ranges, and registers with both the emitter and the
 * actor. Each Tick integrates its motion, advances its time t, and destroys it when t reaches the
 * lifetime. While the actor has a behavior, it creates or updates its own GameObject under that
 * behavior.
 */
using UnityEngine;

public class EffectParticle {
	public EffectEmitter emitter { get; private set; }
	public EffectParticleBehavior behavior { get; private set; }
	public void SetBehavior(EffectParticleBehavior behavior) {
		this.behavior = behavior;
	}

	public Vector3 scale;
	public Vector3 position;
	public Vector3 velocity;
	public Rotator rotation;
	public Rotator rotationVelocity;
	public float lifetimeScale;
	public float t { get; private set; }

	public EffectParticle(EffectEmitter emitter) {
		this.emitter = emitter;
		emitter.AddParticle(this);
		emitter.actor.AddParticle(this);

		// A null range falls back to a unit scale, a zero offset, no motion and a lifetime scale
		// of 1.
		scale = emitter.type.scaleRange != null ? emitter.type.scaleRange.GetVector() : Vector3.one;
		position = emitter.type.position != null ? emitter.type.position.GetVector() : Vector3.zero;;
		velocity = emitter.type.velocity != null ? emitter.type.velocity.GetVector() : Vector3.zero;;
		rotation = emitter.type.rotation != null ? new Rotator(emitter.type.rotation.GetVector()) : Rotator.Zero;
		rotationVelocity = emitter.type.rotationVelocity != null ? new Rotator(emitter.type.rotationVelocity.GetVector()) : Rotator.Zero;;
		lifetimeScale = emitter.type.lifetimeScale != null ? emitter.type.lifetimeScale.GetFloat() : 1.0f;
	}

	public EffectParticle(OctSaveInitializer initialier) {
	}

	public void Tick(float dt) {
		// A lifetimeScale of 2 halves how fast t runs: a dt of 0.1 adds 0.05. Motion still uses
		// the raw dt.
		t += dt * (1.0f / lifetimeScale);
		position += velocity * dt;
		rotation += rotationVelocity * dt;
		if (emitter.type.loopAfter > 0.0f) {
			// Wraps t, so with loopAfter 2 a t of 2.5 becomes 0.5; a lifetime of loopAfter or more
			// is then never reached.
			t %= emitter.type.loopAfter;
		}

		if (emitter.type.lifetime > 0.0f) {
			if (t >= emitter.type.lifetime) {
				Destroy();
				return;
			}
		}

		// Without a behavior (hidden tile) the particle keeps simulating but builds no visuals.
		if (emitter.actor.behavior != null) {
			RefreshBehavior();
		}
	}

	public void Destroy() {
		if (emitter != null) {
			emitter.RemoveParticle(this);
			emitter.actor.RemoveParticle(this);
		}
		if (behavior != null) {
			GameObject.Destroy(behavior.gameObject);
		}
	}

	public virtual void RefreshBehavior() {
		if (behavior == null) {
			// SetParticle links the new behavior back to this particle, so behavior is set by the
			// UpdateParameters call below.
			GameObject go = (GameObject)GameObject.Instantiate(emitter.type.prefab.prefab);
			EffectParticleBehavior particleBeh = go.AddComponent(emitter.type.behaviorType) as EffectParticleBehavior;
			particleBeh.gameObject.SetLayer(emitter.actor.behavior.gameObject.layer, true);
			particleBeh.transform.parent = emitter.actor.behavior.transform;
			particleBeh.SetParticle(this);
		}
		behavior.UpdateParameters();
	}
}
