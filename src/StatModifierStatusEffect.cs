/// <summary>
/// Status effect that, when created for a character, adds an untimed modifier of the type's
/// statDelta to the named stat and removes it on Destroy; a missing stat leaves no modifier.
/// </summary>
public class StatModifierStatusEffect : StatusEffect
{
	private StatModifier modifier;

	public StatModifierStatusEffect(OctSaveInitializer initializer) : base(initializer)
	{
	}

	public StatModifierStatusEffect(StatModifierStatusEffectType type, StatusEffectFacet affected) : base(type, affected)
	{
		this.modifier = affected.character.stats.AddStatModifier(type.statName, type.name, type.statDelta, -1f);
	}

	public override void Destroy()
	{
		if (this.modifier != null)
		{
			base.affected.character.stats.RemoveStatModifier(this.modifier);
			this.modifier = null;
		}
		base.Destroy();
	}
}
