/// <summary>
/// Data type naming the stat and the amount a StatModifierStatusEffect applies.
/// </summary>
public class StatModifierStatusEffectType : StatusEffectType
{
	public StatModifierStatusEffectType(OctDatGlobalInitializer initializer) : base(initializer)
	{
	}

	public string statName;

	public float statDelta;
}
