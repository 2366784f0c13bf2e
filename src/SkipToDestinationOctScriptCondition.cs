/// <summary>
/// Makes the party stored under partyKey skip to its destination and scores 1. With no party in the
/// context, it does nothing and scores 0.
/// </summary>
public class SkipToDestinationOctScriptCondition : OctScriptCondition
{
	public SkipToDestinationOctScriptCondition(OctDatGlobalInitializer initializer) : base(initializer)
	{
	}

	public override float Score(OctScriptContext context)
	{
		Party party = context.GetValue(this.partyKey) as Party;
		if (party == null)
		{
			return 0f;
		}
		party.SkipToDestination();
		return 1f;
	}

	public string partyKey = "party";
}
