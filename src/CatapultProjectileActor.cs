/*
 * Catapult projectile that keeps an in-air effect running while it flies. When it punches through
 * a target, it plays a punch effect. When it decays, it stops the in-air effect, plays punch and
 * explode effects at its final position, then runs the base decay.
 */
using UnityEngine;

public class CatapultProjectileActor : ProjectileActor {
	/// <summary>
	/// Only the damage-dealing constructor sets this, so it is null after the OctSaveInitializer
	/// constructor, and Decayed null-checks it.
	/// </summary>
	private EffectActor inAir;

	public CatapultProjectileActor(Actor owner, ProjectileType type, Vector3 pos, Vector3 velocity, float damage) : base(owner, type, pos, velocity, damage, null) {
		inAir = Manager<EffectsManager>.Instance.InstanceEffect("CatpultProjectileInAir", this);
	}
	public CatapultProjectileActor(OctSaveInitializer initializer)
		: base(initializer) {
	}

	protected override void PunchedThrough() {
		base.PunchedThrough();
		Manager<EffectsManager>.Instance.InstanceEffect("CatpultProjectilePunch", pos);
	}

	protected override void Decayed() {
		if (inAir != null) {
			inAir.Stop();
			inAir = null;
		}

		Manager<EffectsManager>.Instance.InstanceEffect("CatpultProjectilePunch", pos);
		Manager<EffectsManager>.Instance.InstanceEffect("CatpultProjectileExplode", pos);
		
		base.Decayed();
	}

	public override float TrailThickness() {
		return 0.1f;
	}
}
