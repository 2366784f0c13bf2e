/// <summary>
/// Scores 1 while the tips manager reports the configured tip as not complete, and 0 once it is.
/// </summary>
public class TipNotCompleteOctScriptCondition : OctScriptCondition
{
	public TipNotCompleteOctScriptCondition(OctDatGlobalInitializer initializer) : base(initializer)
	{
	}

	public override float Score(OctScriptContext context)
	{
		return (!Manager<TipsManager>.Instance.IsComplete(this.tip)) ? 1f : 0f;
	}

	private string tip;
}
