public class CastPlayerEnemyOctScriptCondition : OctScriptCondition
{
	public CastPlayerEnemyOctScriptCondition(OctDatGlobalInitializer initializer) : base(initializer)
	{
	}

	public override float Score(OctScriptContext context)
	{
		if (Manager<KingdomManager>.Instance.playerKingdom != null)
		{
			// Picks the first war's declaring kingdom; the rival is skipped unless includeRival is
			// set.
			foreach (WarInformation warInformation in Manager<KingdomManager>.Instance.playerKingdom.wars)
			{
				if (this.includeRival || !(warInformation.declaration.fromRuler.kingdom == Manager<KingdomManager>.Instance.playerRival))
				{
					context.SetValue(this.destinationKey, warInformation.declaration.fromRuler.kingdom);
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
