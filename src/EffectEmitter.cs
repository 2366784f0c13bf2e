/*
 * Spawns EffectParticles for one EffectEmitterType on behalf of an EffectActor. The constructor
 * registers the emitter with the actor. Each Tick advances the particles, fires the burst once,
 * emits steadily at perSecond while the actor's time lies inside the start/stop window, and
 * destroys the emitter when nothing more will happen. Destroyed destroys the remaining particles
 * and unregisters the emitter from the actor.
 */
using UnityEngine;
using System.Collections.Generic;

public class EffectEmitter : IOctSavePostLoad {
	public EffectActor actor { get; private set; }
	public EffectEmitterType type { get; private set; }

	public EffectEmitter(EffectActor actor, EffectEmitterType type) {
		this.actor = actor;
		actor.AddEmitter(this);
		this.type = type;
	}

	public EffectEmitter(OctSaveInitializer initialier) {
	}

	public void PostLoad() {
		// An emitter loaded without a type cannot tick, so it removes itself.
		if (type == null) {
			Destroy();
		}
	}

	List<EffectParticle> particles = new List<EffectParticle>();
	public void AddParticle(EffectParticle particle) { particles.Add(particle); }
	public void RemoveParticle(EffectParticle particle) { particles.Remove(particle); }

	protected virtual void Destroyed() {
		for (int i = particles.Count - 1; i >= 0; --i) {
			particles[i].Destroy();
		}

		actor.RemoveEmitter(this);
	}

	public void Destroy() {
		Destroyed();
	}

	public virtual void Emit() {
		new EffectParticle(this);
	}

	float emissionTimer = 0.0f;
	bool bursted = false;
	public virtual void Tick(float dt) {
		// Runs backwards because a particle that reaches its lifetime removes itself from this
		// list.
		for (int i = particles.Count - 1; i >= 0; --i) {
			particles[i].Tick(dt);
		}

		bool shouldEmit = actor.emit;
		if (actor.time < type.startAt) {
			shouldEmit = false;
		} else if (type.stopAt > 0.0f) {
			if (actor.time >= type.stopAt) {
				shouldEmit = false;
			}
		}

		if (shouldEmit) {
			if (!bursted) {
				for (int i = 0; i < type.burst; ++i) {
					Emit();
				}
				bursted = true;
			}

			// The step is capped at one second to limit catch-up. Example: perSecond 10 gives
			// perSecondDt 0.1; a dt of 0.25 from an empty timer emits twice and leaves 0.05. With
			// perSecond 0, perSecondDt is infinite and only the burst emits.
			emissionTimer += Mathf.Min(dt, 1.0f);
			float perSecondDt = 1.0f / type.perSecond;
			while (emissionTimer > perSecondDt) {
				emissionTimer -= perSecondDt;
				Emit();
			}
		} else if (type.perSecond == 0.0f && type.loopAfter > 0.0f && bursted) {
			// Looping particles never expire, so they end with the emission once it has burst.
			Destroy();
			return;
		}

		// With no particles left, the emitter ends if the actor stopped, it is burst-only and has
		// burst, or its stop time has passed.
		if (particles.Count == 0) {
			if (!actor.emit) {
				Destroy();
			} else if (type.perSecond == 0.0f && bursted) {
				Destroy();
			} else if (type.stopAt > 0.0f) {
				if (actor.time > type.stopAt) {
					Destroy();
				}
			}
		}
	}
}
