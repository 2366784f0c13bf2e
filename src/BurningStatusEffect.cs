/*
 * Burning adds panic on top of the per-minute health damage of its base: after each base tick,
 * while a fire is linked, the Panic stat gets an untimed modifier equal to 25 times that fire's
 * volume.
 */
using UnityEngine;

public class BurningStatusEffect : StatusEffectDamagePerMinute
{
	public FireHandle fire { get; private set; }

	public void SetFire(FireHandle fire)
	{
		this.fire = fire;
	}

	public StatModifier panicMod { get; private set; }

	public BurningStatusEffect(StatusEffectType type, StatusEffectFacet affected) : base(type, affected)
	{
	}

	public BurningStatusEffect(OctSaveInitializer initializer) : base(initializer)
	{
	}

	public override void Destroy()
	{
		if (this.panicMod != null && base.affected.character != null && base.affected.character.stats != null)
		{
			base.affected.character.stats.RemoveStatModifier(this.panicMod);
		}
		base.Destroy();
	}

	public override void Tick(float dt)
	{
		base.Tick(dt);
		if (this.fire != FireHandle.Invalid)
		{
			float num = Manager<FireManager>.Instance.GetFire(this.fire).volume * 25f;
			// The modifier is created on the first tick with a fire and updated in place after
			// that, so volume 0.4 gives 10; Destroy removes it.
			if (this.panicMod == null)
			{
				this.panicMod = base.affected.character.stats.AddStatModifier("Panic", "Burning", num, -1f);
				return;
			}
			this.panicMod.SetModifier(num);
		}
	}
}
