/// <summary>
/// Status effect with no extra behaviour beyond carrying a reason string, which is set after
/// construction through SetReason.
/// </summary>
public class UpsetStatusEffect : StatusEffect
{
	public string reason { get; private set; }

	public void SetReason(string reason)
	{
		this.reason = reason;
	}

	public UpsetStatusEffect(StatusEffectType type, StatusEffectFacet affected) : base(type, affected)
	{
	}

	public UpsetStatusEffect(OctSaveInitializer initializer) : base(initializer)
	{
	}
}
