/// <summary>
/// Data type naming the stat and the factor a StatMultiplierStatusEffect applies.
/// </summary>
public class StatMultiplierStatusEffectType : StatusEffectType
{
	public StatMultiplierStatusEffectType(OctDatGlobalInitializer initializer) : base(initializer)
	{
	}

	public string statName;

	public float statMult;
}
