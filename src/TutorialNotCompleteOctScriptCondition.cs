/// <summary>
/// Scores 1 while the tutorial manager reports the configured tutorial as not complete, and 0 once
/// it is.
/// </summary>
public class TutorialNotCompleteOctScriptCondition : OctScriptCondition
{
	public TutorialNotCompleteOctScriptCondition(OctDatGlobalInitializer initializer) : base(initializer)
	{
	}

	public override float Score(OctScriptContext context)
	{
		return (!Manager<TutorialManager>.Instance.IsComplete(this.tutorial)) ? 1f : 0f;
	}

	public TutorialDefinition tutorial;
}
