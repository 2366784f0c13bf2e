/// <summary>
/// Scores 1 only when the breach manager's moments-since-last counter equals count exactly, and 0
/// otherwise.
/// </summary>
public class MomentsSinceLastBreachOctScriptCondition : OctScriptCondition
{
	public MomentsSinceLastBreachOctScriptCondition(OctDatGlobalInitializer initializer) : base(initializer)
	{
	}

	public override float Score(OctScriptContext context)
	{
		return (Manager<BreachManager>.Instance.momentsSinceLast != this.count) ? 0f : 1f;
	}

	public int count;
}
