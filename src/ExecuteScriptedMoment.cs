/*
 * Marks the target as being executed for as long as the moment lives. After the target's line has
 * played, every eligible player kingdom member is ordered to fight the target. The moment ends
 * once no such member remains.
 */
using UnityEngine;

public class ExecuteScriptedMomentType : ScriptedMomentType
{
	public ExecuteScriptedMomentType(OctDatGlobalInitializer initializer) : base(initializer) {}
}

public class ExecuteScriptedMoment : ScriptedMoment
{
	public ExecuteScriptedMomentType executeType => type as ExecuteScriptedMomentType;

	/// <summary>
	/// The flag set here is cleared in Ended, and both places skip a null target.
	/// </summary>
	public ExecuteScriptedMoment(MomentType type, OctScriptContext context) : base(type, context)
	{
		if (target != null)
			target.character.SetBeingExecuted(true);
	}

	public ExecuteScriptedMoment(OctSaveInitializer initializer) : base(initializer)
	{
	}

	protected override void Ended()
	{
		if (target != null)
			target.character.SetBeingExecuted(false);
		
		base.Ended();
	}

	public override void Tick(float dt)
	{
		base.Tick(dt);

		if (ended)
			return;
		
		if (!holdUntil.IsZero())
			return;

		if (playedTargetLine)
		{
			bool aggroed = false;
			foreach (Pawn pawn in Manager<KingdomManager>.Instance.playerKingdom.members)
			{
				// Eligible members are alive, on the map, not the target, not prisoners, and hold
				// a kingdom title.
				if (pawn != null && pawn != target && !pawn.character.dead && !pawn.character.offMap && pawn.title.kingdom != null && pawn.title.type != PawnTitleType.Prisoner)
				{
					aggroed = true;
					pawn.character.perception.DeltaAggro(target.character, "Ordered to Execute!", 100, 15f);
					// Aggro is refreshed every tick, but a fight command is issued only to members
					// not already fighting, so commands do not pile up. Each command keeps going
					// after the target is downed.
					if (!(pawn.character.commands.command is FightCommand))
					{
						FightCommand fightCommand = new FightCommand(pawn.character, target.character, false);
						fightCommand.SetCompleteWhenTargetDowned(false);
						fightCommand.SetPriority(-30);
						pawn.character.commands.AttemptExecute(fightCommand);
					}
				}
			}
			if (!aggroed)
			{
				End();
				return;
			}
		}
	}
}
