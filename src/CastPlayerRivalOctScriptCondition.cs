/// <summary>
/// Writes the player's rival kingdom into the context under destinationKey and scores 1. When no
/// rival is set, it writes nothing and scores 0.
/// </summary>
public class CastPlayerRivalOctScriptCondition : OctScriptCondition
{
	public CastPlayerRivalOctScriptCondition(OctDatGlobalInitializer initializer) : base(initializer)
	{
	}

	public override float Score(OctScriptContext context)
	{
		if (Manager<KingdomManager>.Instance.playerRival != null)
		{
			context.SetValue(this.destinationKey, Manager<KingdomManager>.Instance.playerRival);
			return 1f;
		}
		return 0f;
	}

	public string destinationKey = "rival";
}
