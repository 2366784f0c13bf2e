/// <summary>
/// Scores the context kingdom's HasEnoughFood value plus modifier (default 1), so the result is
/// offset, not clamped. A missing kingdom scores 0.
/// </summary>
public class HasEnoughFoodOctScriptCondition : OctScriptCondition
{
	public HasEnoughFoodOctScriptCondition(OctDatGlobalInitializer initializer) : base(initializer)
	{
	}

	public override float Score(OctScriptContext context)
	{
		Kingdom kingdom = context.GetValue(this.kingdomKey) as Kingdom;
		if (kingdom == null)
		{
			return 0f;
		}
		return kingdom.HasEnoughFood() + this.modifier;
	}

	public string kingdomKey = "kingdom";

	public float modifier = 1f;
}
