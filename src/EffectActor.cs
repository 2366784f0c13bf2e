/*
 * A running visual effect in the world. The constructor registers the actor with EffectsManager,
 * which may build its scene behavior at once. It then plays the type's one-shot sound and creates
 * one EffectEmitter per emitter type. Each Tick advances the actor's own clock. For emitter-built
 * types it ticks the emitters and ends the actor once none remain; for Unity-prefab types it ends
 * the actor once the prefab's particle systems are done. Stop clears emit so that emitters wind
 * down, and Destroyed tears down the emitters, the behavior object and the manager registration.
 */
using UnityEngine;
using System.Collections.Generic;

public class EffectActor : Actor {
	public EffectBehavior effectBeh { get { return behavior as EffectBehavior; } }
	new public EffectType type { get; private set; }

	List<EffectEmitter> emitters = new List<EffectEmitter>();
	public void AddEmitter(EffectEmitter emitter) { emitters.Add(emitter); }
	public void RemoveEmitter(EffectEmitter emitter) { emitters.Remove(emitter); }

	public override bool SnapToSurface { get { return false; } }

	/// <summary>
	/// Stored even without a behavior, so RefreshEffectBehavior can apply it when it builds the
	/// GameObject later.
	/// </summary>
	public Vector3 scale { get; private set; } = Vector3.one;
	public void SetScale(Vector3 scale) {
		this.scale = scale;
		if (behavior != null) {
			behavior.transform.localScale = scale;
		}
	}

	/// <summary>
	/// Seconds accumulated by Tick; emitters compare it against their startAt and stopAt.
	/// </summary>
	public float time { get; private set; }

	public bool unscaledTime { get; private set; }
	public void SetUnscaledTime(bool unscaledTime) {
		this.unscaledTime = unscaledTime;
	}

	public Camera billboardCamera { get; private set; }
	public void SetBillboardCamera(Camera billboardCamera) {
		this.billboardCamera = billboardCamera;
	}

	public bool writeAndIgnoreDepth { get; private set; }
	public void SetWriteAndIgnoreDepth(bool writeAndIgnoreDepth) {
		this.writeAndIgnoreDepth = writeAndIgnoreDepth;
	}

	/// <summary>
	/// Cleared by Stop; emitters stop spawning once it is false, and a prefab-based actor without a
	/// behavior is then destroyed.
	/// </summary>
	public bool emit { get; private set; } = true;

	public EffectActor(EffectType type, EffectPositioning positioning) : base(positioning.pos) {
		this.type = type;
		if (positioning.attachTo != null) {
			positioning.attachTo.Attach(this, positioning.attachToTransform, true, false);
		}

		// AddActor calls RefreshEffectBehavior, so a behavior (and the loop audio from
		// SetBehavior) can exist before any emitter is created.
		Manager<EffectsManager>.Instance.AddActor(this);

		if (type.oneShot != null) {
			Manager<AudioManager>.Instance.PlayOneShot(pos, type.oneShot, 1.0f, 1.0f);
		}

		foreach (EffectEmitterType emitterType in type.emitters) {
			// The EffectEmitter constructor adds itself to this actor through AddEmitter, so the
			// new object needs no variable.
			new EffectEmitter(this, emitterType);
		}
	}

	public EffectActor(OctSaveInitializer initializer) : base(initializer) {
	}

	public override void UpdatePosRotFromAttachedTo() {
		base.UpdatePosRotFromAttachedTo();
		Transform child;
		// Only when attached to a named child transform of a live behavior; the effect then takes
		// that child's world (lossy) scale.
		if (
			attachedToTransform != null && attachedTo.behavior != null && attachedTo.behavior.GetChildTransform(attachedToTransform, out child)
		) {
			SetScale(child.lossyScale);
		}
	}

	public void Stop() {
		emit = false;
		if (effectBeh != null) {
			effectBeh.Stop();
		}
	}

	protected override void Destroyed() {
		// Runs backwards because each EffectEmitter.Destroy calls RemoveEmitter and shrinks this
		// list.
		for (int i = emitters.Count - 1; i >= 0; --i) {
			emitters[i].Destroy();
		}

		if (behavior != null) {
			// Clearing the actor first means EffectBehavior.OnDestroy finds no actor and does not
			// destroy this actor a second time.
			behavior.SetActor(null);
			GameObject.Destroy(behavior.gameObject);
		}

		Manager<EffectsManager>.Instance.RemoveActor(this);

		base.Destroyed();
	}

	public override void SetBehavior(ActorBehavior behavior) {
		base.SetBehavior(behavior);
		if (behavior != null  && type.loop != null) {
			// Runs on every non-null behavior, so the loop restarts whenever the behavior is
			// rebuilt after its tile becomes visible again.
			behavior.PlayAudio(type.loop, "loop", true, 1.0f);
		}
	}

	List<EffectParticle> particles = new List<EffectParticle>();
	public void AddParticle(EffectParticle particle) { particles.Add(particle); }
	public void RemoveParticle(EffectParticle particle) { particles.Remove(particle); }

	public override void Tick(float dt) {
		// Replaces the dt passed in by EffectsManager, so the effect keeps running while game time
		// is scaled or paused.
		if (unscaledTime) {
			dt = Time.unscaledDeltaTime;
		}
		time += dt;
		base.Tick(dt);
		if (type.unityPrefab == ManagerBehavior.EffectPrefab.None) {
			// Runs backwards because an emitter may destroy itself during its Tick and remove
			// itself from this list.
			for (int i = emitters.Count - 1; i >= 0; --i) {
				emitters[i].Tick(dt);
			}

			if (emitters.Count == 0) {
				Destroy();
			}
		} else {
			if (effectBeh == null) { // unity prefab must have been unloaded due to tile being hidden
				// While emit is still true the actor stays alive with no behavior, so
				// RefreshEffectBehavior can recreate the prefab later.
				if (!emit) {
					Destroy();
				}
			} else if (effectBeh.IsDone()) {
				Destroy();
			}
		}
	}
}
