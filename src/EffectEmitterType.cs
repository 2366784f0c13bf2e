/*
 * Data definition of one emitter. It holds the burst count, the start, stop, lifetime, rate and
 * loop timings, the ranges each particle samples once at spawn, and the scale and color keyframes
 * that EffectParticleBehavior reads.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

public class EffectEmitterType : OctDatGlobal {
	public OctDatPrefabReference prefab;
	public Type behaviorType;

	public int burst;
	public float startAt;
	public float stopAt;
	public float lifetime;
	public float perSecond;
	public float loopAfter;
	public VectorRange position;
	public VectorRange velocity;
	public VectorRange rotation;
	public VectorRange scaleRange;
	public VectorRange rotationVelocity;
	public FloatRange lifetimeScale;
	public List<EffectEmitterKeyFloat> scale = new List<EffectEmitterKeyFloat>();
	public List<EffectEmitterKeyColor> color = new List<EffectEmitterKeyColor>();

	public EffectEmitterType(OctDatGlobalInitializer initializer) : base(initializer) {
	}

	public override void PostInit() {
		base.PostInit();

		// Defaults to the plain particle behavior; subclasses set their own default before calling
		// this, so theirs wins.
		if (behaviorType == null) {
			behaviorType = typeof(EffectParticleBehavior);
		}
	}
}
