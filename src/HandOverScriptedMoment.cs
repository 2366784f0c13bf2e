/// <summary>
/// Hands the target over to a hostile party found in the context under the type's partyKey. For the
/// moment's lifetime, the target does not fight back when captured. After the target's line plays,
/// each living, on-map member of that party is ordered to capture the target, and the moment ends
/// when there is no such member. The shot is held when the party is missing or the target is
/// already its prisoner.
/// </summary>
public class HandOverScriptedMomentType : ScriptedMomentType
{
	public string partyKey;

	public HandOverScriptedMomentType(OctDatGlobalInitializer initializer) : base(initializer) {}
}

public class HandOverScriptedMoment : ScriptedMoment
{
	public HandOverScriptedMomentType handOverType => type as HandOverScriptedMomentType;
	
	public HandOverScriptedMoment(MomentType type, OctScriptContext context) : base(type, context)
	{
		if (target != null)
			target.character.SetPreventFightBackOnCapture(true);
	}

	public HandOverScriptedMoment(OctSaveInitializer initializer) : base(initializer)
	{
	}

	protected override void Ended()
	{
		if (target != null)
			target.character.SetPreventFightBackOnCapture(false);
		
		base.Ended();
	}

	public override void Tick(float dt)
	{
		base.Tick(dt);
		
		if (ended)
			return;
		
		if (!holdUntil.IsZero())
			return;

		Party hostileParty = context.GetValue<Party>(handOverType.partyKey);
		if (hostileParty == null)
		{
			HoldShot();
			return;
		}
		
		if (target.party == hostileParty && target.title.type == PawnTitleType.Prisoner)
		{
			HoldShot();
			return;
		}

		if (playedTargetLine)
		{
			bool stillNeedToTakeCaptive = false;
			foreach (Pawn pawn in hostileParty.members)
			{
				if (pawn != null && pawn != target && !pawn.character.dead && !pawn.character.offMap)
				{
					stillNeedToTakeCaptive = true;
					if (!(pawn.character.commands.command is CaptureCharacterCommand))
					{
						CaptureCharacterCommand capture = new CaptureCharacterCommand(pawn.character, target.character);
						capture.SetPriority(-30);
						pawn.character.commands.AttemptExecute(capture);
					}
				}
			}
			if (!stillNeedToTakeCaptive)
			{
				End();
				return;
			}
		}
	}
}
