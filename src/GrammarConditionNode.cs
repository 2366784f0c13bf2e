/// <summary>
/// Routes resolution to the included branch when its condition scores above zero, and to the
/// excluded branch otherwise.
/// </summary>
public class GrammarConditionNode : GrammarNode
{
	public OctScriptCondition condition;

	public GrammarNode included;
	public GrammarNode excluded;

	public GrammarConditionNode (OctDatGlobalInitializer initializer) : base (initializer)
	{
	}

	public override bool Resolve (OctScriptContext context, ref float totalWeight, ref string result, float multiplier = 1.0f)
	{
		float conditionValue = 0.0f;
		if (this.condition != null) {
			conditionValue = 1.0f * this.condition.Score (context);
		}

		// The included branch is weighted by the score itself rather than the incoming multiplier.
		// A missing condition scores 0 and goes to excluded, and a missing branch returns false.
		if (conditionValue > 0.0f) {
			if (this.included != null) {
				return this.included.Resolve (context, ref totalWeight, ref result, conditionValue);
			}
		}
		else {
			if (this.excluded != null) {
				return this.excluded.Resolve (context, ref totalWeight, ref result, multiplier);
			}
		}

		return false;
	}
}
