/// <summary>
/// Takes the first kingdom that is not the player's, not the rival and not at war with the player.
/// It lowers that kingdom's ruler's opinion of the player's ruler by 10, with reason "wronged",
/// stores the kingdom under destinationKey and scores 1. With no such kingdom, it traces "No
/// Kingdom" and scores 0.
/// </summary>
public class CreatePlayerEnemyOctScriptCondition : OctScriptCondition
{
	public CreatePlayerEnemyOctScriptCondition(OctDatGlobalInitializer initializer) : base(initializer)
	{
	}

	public override float Score(OctScriptContext context)
	{
		Kingdom kingdom = null;
		foreach (Kingdom kingdom2 in Manager<KingdomManager>.Instance.kingdoms)
		{
			if (!Manager<KingdomManager>.Instance.IsPlayerKingdom(kingdom2) && kingdom2 != Manager<KingdomManager>.Instance.playerRival && !kingdom2.AtWar(Manager<KingdomManager>.Instance.playerKingdom))
			{
				kingdom = kingdom2;
				break;
			}
		}
		if (kingdom != null)
		{
			kingdom.ruler.DeltaOpinionOfSubject(Manager<KingdomManager>.Instance.playerKingdom.ruler, -10f, (FeelingReason)"wronged");
			context.SetValue(this.destinationKey, kingdom);
			return 1f;
		}
		OctScript.MaybeTrace("No Kingdom", this);
		return 0f;
	}

	public string destinationKey = "enemy";
}
