public class CastPlayerEnemyOctScriptCondition : OctScriptCondition
{
	public CastPlayerEnemyOctScriptCondition(OctDatGlobalInitializer initializer) : base(initializer)
	{
	}

	public override float Score(OctScriptContext context)
	{
		if (Manager<KingdomManager>.Instance.playerKingdom != null)
		{
			// Picks the first war's enemy kingdom, the side that is not the player's; the rival is
			// skipped unless includeRival is set.
			foreach (WarInformation warInformation in Manager<KingdomManager>.Instance.playerKingdom.wars)
			{
				Kingdom enemy = warInformation.EnemyOf(Manager<KingdomManager>.Instance.playerKingdom);
				if (this.includeRival || !(enemy == Manager<KingdomManager>.Instance.playerRival))
				{
					context.SetValue(this.destinationKey, enemy);
					return 1f;
				}
			}
		}
		// No player kingdom, or no eligible war, scores 0 and stores nothing.
		return 0f;
	}

	public bool includeRival;

	public string destinationKey = "enemy";
}
