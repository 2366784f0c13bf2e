/// <summary>
/// Status effect with no behaviour of its own beyond the base lifecycle.
/// </summary>
public class IgnoredStatusEffect : StatusEffect
{
	public IgnoredStatusEffect(OctSaveInitializer initializer) : base(initializer)
	{
	}

	public IgnoredStatusEffect(StatusEffectType type, StatusEffectFacet affected) : base(type, affected)
	{
	}
}
