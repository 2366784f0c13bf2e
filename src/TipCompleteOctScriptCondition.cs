/// <summary>
/// Scores 1 once the tips manager reports the configured tip as complete, and 0 before that.
/// </summary>
public class TipCompleteOctScriptCondition : OctScriptCondition
{
	public TipCompleteOctScriptCondition(OctDatGlobalInitializer initializer) : base(initializer)
	{
	}

	public override float Score(OctScriptContext context)
	{
		return (!Manager<TipsManager>.Instance.IsComplete(this.tip)) ? 0f : 1f;
	}

	public TipDefinition tip;
}
