/// <summary>
/// Asks the breach manager to spawn a breach. When one is returned, it stores it under breachKey
/// and scores 1; a null result scores 0.
/// </summary>
public class SpawnBreachOctScriptCondition : OctScriptCondition
{
	public SpawnBreachOctScriptCondition(OctDatGlobalInitializer initializer) : base(initializer)
	{
	}

	public override float Score(OctScriptContext context)
	{
		BreachActor breachActor = Manager<BreachManager>.Instance.SpawnBreach(null);
		if (breachActor != null)
		{
			context.SetValue(this.breachKey, breachActor);
			return 1f;
		}
		return 0f;
	}

	public string breachKey = "breach";
}
