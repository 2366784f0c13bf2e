/// <summary>
/// Scores 1 while the tutorial manager has no current tutorial, and 0 while one is set.
/// </summary>
public class NotInTutorialOctScriptCondition : OctScriptCondition
{
	public NotInTutorialOctScriptCondition(OctDatGlobalInitializer initializer) : base(initializer)
	{
	}

	public override float Score(OctScriptContext context)
	{
		return (!(Manager<TutorialManager>.Instance.tutorial != null)) ? 1f : 0f;
	}
}
