/// <summary>
/// Writes the player's kingdom into the context under destinationKey and scores 1. When there is no
/// player kingdom, it writes nothing and scores 0.
/// </summary>
public class CastPlayerKingdomOctScriptCondition : OctScriptCondition
{
	public CastPlayerKingdomOctScriptCondition(OctDatGlobalInitializer initializer) : base(initializer)
	{
	}

	public override float Score(OctScriptContext context)
	{
		if (Manager<KingdomManager>.Instance.playerKingdom != null)
		{
			context.SetValue(this.destinationKey, Manager<KingdomManager>.Instance.playerKingdom);
			return 1f;
		}
		return 0f;
	}

	public string destinationKey = "player";
}
