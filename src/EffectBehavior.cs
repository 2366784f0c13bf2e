/*
 * Scene component for an EffectActor. For Unity-prefab effect types it caches the child
 * ParticleSystems when its actor is set, so that Stop can halt them and IsDone, which
 * EffectActor.Tick polls, can report when none is alive. With destroyActorOnDestroy set,
 * destroying this GameObject destroys the actor too.
 */
using UnityEngine;

public class EffectBehavior : ActorBehavior {
	new public EffectActor effect { get { return actor as EffectActor; } }

	new public bool destroyActorOnDestroy { get; private set; }
	public void SetDestroyActorOnDestroy(bool destroyActorOnDestroy) {
		this.destroyActorOnDestroy = destroyActorOnDestroy;
	}

	public ParticleSystem[] unityEffects;

	public override void SetActor(Actor actor) {
		base.SetActor(actor);

		if (effect != null && effect.type.unityPrefab != ManagerBehavior.EffectPrefab.None) {
			unityEffects = GetComponentsInChildren<ParticleSystem>();
		}
	}

	public void Stop() {
		StopAllVoices();
		if (unityEffects != null) {
			foreach (ParticleSystem system in unityEffects) {
				system.Stop();
			}
		}
	}

	public bool IsDone() {
		if (unityEffects != null) {
			foreach (ParticleSystem system in unityEffects) {
				if (system.IsAlive()) {
					return false;
				}
			}
		}
		// Also true when no systems were cached, as for emitter-built effects.
		return true;
	}

	protected override void OnDestroy() {
		if (destroyActorOnDestroy && actor != null) {
			// Cached so Destroy still reaches the actor even if SetBehavior(null) changes this
			// behavior's actor reference.
			Actor actorCache = actor;
			actor.SetBehavior(null);
			actorCache.Destroy();
		}
		base.OnDestroy();
	}
}
