/// <summary>
/// Tells the context party's wander quest that it is time to leave, and scores 1. A missing party,
/// or a quest of any other kind, scores 0.
/// </summary>
public class TimeToLeaveOctScriptCondition : OctScriptCondition
{
	public TimeToLeaveOctScriptCondition(OctDatGlobalInitializer initializer) : base(initializer)
	{
	}

	public override float Score(OctScriptContext context)
	{
		Party party = context.GetValue(this.partyKey) as Party;
		if (party == null)
		{
			return 0f;
		}
		WanderQuest wanderQuest = party.quest as WanderQuest;
		if (wanderQuest != null)
		{
			wanderQuest.TimeToLeave();
			return 1f;
		}
		return 0f;
	}

	public string partyKey = "party";
}
