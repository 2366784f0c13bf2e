/// <summary>
/// Raises each member's opinion of the player's ruler by 2 for the party under partyKey, and scores
/// 1. With no party or no player kingdom, it changes nothing and scores 0.
/// </summary>
public class TriggerWantsToJoinOctScriptCondition : OctScriptCondition
{
	public TriggerWantsToJoinOctScriptCondition(OctDatGlobalInitializer initializer) : base(initializer)
	{
	}

	public override float Score(OctScriptContext context)
	{
		Party party = context.GetValue(this.partyKey) as Party;
		if (party != null && Manager<KingdomManager>.Instance.playerKingdom != null)
		{
			foreach (Pawn pawn in party.members)
			{
				pawn.DeltaOpinionOfSubject(Manager<KingdomManager>.Instance.playerKingdom.ruler, 2f, (FeelingReason)"triggered wants to join");
			}
			return 1f;
		}
		return 0f;
	}

	public string partyKey = "party";
}
