/// <summary>
/// Once the target's line has played and its letter-by-letter fade reports at most 1 remaining, an
/// outsider is transferred into the player kingdom as a Noble. A target already a Noble there holds
/// the shot.
/// </summary>
public class JoinScriptedMoment : ScriptedMoment
{
	public JoinScriptedMoment(MomentType type, OctScriptContext context) : base(type, context) {}

	public JoinScriptedMoment(OctSaveInitializer initializer) : base(initializer)
	{
	}

	public override void Tick(float dt)
	{
		base.Tick(dt);

		if (ended)
			return;
		
		if (!holdUntil.IsZero())
			return;
		
		if (target.title.kingdom == Manager<KingdomManager>.Instance.playerKingdom)
		{
			if (target.title.type == PawnTitleType.Noble)
			{
				HoldShot();
				return;
			}
		}
		else
		{
			if (playedTargetLine && target.character.charBeh.letterByLetter.FadeRemaining() <= 1)
			{
				target.Transfer(PawnTransferReason.Joined, Manager<KingdomManager>.Instance.playerKingdom, PawnTitleType.Noble);
			}
		}
	}
}
