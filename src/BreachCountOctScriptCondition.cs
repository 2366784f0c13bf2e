/// <summary>
/// Scores 1 only when the breach manager's current breach count equals the configured count, and 0
/// otherwise.
/// </summary>
public class BreachCountOctScriptCondition : OctScriptCondition
{
	public BreachCountOctScriptCondition(OctDatGlobalInitializer initializer) : base(initializer)
	{
	}

	public override float Score(OctScriptContext context)
	{
		return (Manager<BreachManager>.Instance.breaches.Count != this.count) ? 0f : 1f;
	}

	public int count;
}
