/// <summary>
/// Status effect that adds a multiplier of the type's statMult to the named stat. The multiplier
/// has lifetime 0, so it is not timed and lasts until Destroy. When an effect name is set, the
/// effect also spawns a visual half a unit above the actor, which is destroyed along with the
/// multiplier.
/// </summary>
public class StatMultiplierStatusEffect : StatusEffect
{
	private StatMultiplier multiplier;

	private EffectActor effect;

	public StatMultiplierStatusEffect(OctSaveInitializer initializer) : base(initializer)
	{
	}

	public StatMultiplierStatusEffect(StatMultiplierStatusEffectType type, StatusEffectFacet affected) : base(type, affected)
	{
		this.multiplier = affected.character.stats.AddStatMultiplier(type.statName, type.name, type.statMult, 0f);
		if (type.effectName != null)
		{
			this.effect = Manager<EffectsManager>.Instance.InstanceEffect(type.effectName, new EffectPositioning(affected.actor, UnityEngine.Vector3.up * 0.5f));
		}
	}

	public override void Destroy()
	{
		if (this.multiplier != null)
		{
			base.affected.character.stats.RemoveStatMultiplier(this.multiplier);
			this.multiplier = null;
		}
		if (this.effect != null)
		{
			this.effect.Destroy();
			this.effect = null;
		}
		base.Destroy();
	}
}
