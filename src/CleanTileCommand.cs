/*
 * Drives a character to clear one debris tile. CanExecute picks a reachable standing spot next to
 * the tile and stores it in cleanFrom. Each Tick then either walks there through a child
 * GotoCommand or, once within one unit, hands over to a CleanDebrisVerb. The command completes as
 * soon as the debris is destroyed, and an interrupted or failed verb blocks it with code 0.
 * CanExecute has to run before Tick, because Tick reads the cleanFrom that CanExecute fills.
 */
using UnityEngine;

public class CleanTileCommand : Command
{
	public const int CLEAN_DEBRIS_COMMAND_BLOCKED_TOO_SOON = 100;

	DebrisTile target;

	/// <summary>
	/// Standing spot written by ClosestNavSpot in CanExecute; Tick walks to it and cleans from
	/// there.
	/// </summary>
	TilePos cleanFrom;


	public override string RelevantSkill() => "Cleaning";

    public CleanTileCommand(OctSaveInitializer initializer) : base(initializer) { }

	public CleanTileCommand(Actor owner, DebrisTile target) : base(owner)
	{
		this.target = target;
	}

	public override float GetHeuristic(CommandCharacterFacet forExecutor)
	{
		// Straight-line tile distance; for example, a target three tiles east and four north gives
		// 5.
		return (target.tile - forExecutor.character.tilePos).magnitude;
	}

	public override void VisitFuturePathTargets(CommandCharacterFacet forExecutor, System.Action<Vector3> visitor)
	{
		Vector3 prettyPos = target.tile;
		// Path previews aim a quarter unit below the tile position.
		prettyPos.y -= 0.25f;
		visitor(prettyPos);
	}

	public override string ToString()
	{
		return "Cleaning";
	}

	public override string GetBlockedReason(int code)
	{
		switch (code) {
			case CLEAN_DEBRIS_COMMAND_BLOCKED_TOO_SOON: return "Waiting Until Dust Settles";
			default: return base.GetBlockedReason(code);
		}
	}

	public override bool CanExecute(CommandCharacterFacet forExecutor, OctScriptContext castingContext = null, Command parent = null,
		bool micro = false)
	{
		if (!base.CanExecute(forExecutor, castingContext, parent, micro))
			return false;

		// Any prop standing on the debris tile goes into the blocker list passed to
		// ClosestNavSpot; the list is borrowed from the pathing manager and freed right after.
		var blockers = Manager<PathingManager>.Instance.AllocBlockerList();
		if (Manager<PathingManager>.Instance.GetProp(forExecutor.actor, target.tile, BlockingQuery.Pathing, true, true, true) as PropActor is PropActor propActor)
			blockers.Add(propActor);
		bool ok = Manager<PathingManager>.Instance.ClosestNavSpot(forExecutor.actor, target.tile, ref cleanFrom, BlockingQuery.Pathing, true, true, blockers, CLEAN_DEBRIS_COMMAND_BLOCKED_TOO_SOON);
		Manager<PathingManager>.Instance.FreeBlockerList(blockers);
		// When no spot is found, the command is blocked as unreachable, whatever the reason inside
		// ClosestNavSpot; on success cleanFrom holds the chosen spot.
		if (!ok)
		{
			BlockedFor(forExecutor, COMMAND_BLOCKED_UNREACHABLE);
			return false;
		}

		return true;
	}

	public override void Tick(float dt)
	{
		base.Tick(dt);

		if (target.destroyed)
		{
			Complete();
			return;
		}

		if (bodyVerb != null)
		{
			if (bodyVerb.complete)
				bodyVerb = null;
			else if (bodyVerb.interrupted)
			{
				Blocked(0);
				return;
			}
			else if (bodyVerb.failed)
			{
				Blocked(0);
				return;
			}
		}

		if (bodyVerb == null)
		{
			// Height is ignored, and within 1 unit counts as arrived, looser than the 0.25 the
			// Goto walks to, so a finished walk leads straight into cleaning.
			if (OctoberMath.DiffIgnoreFloorHeight(executor.actor.pos, cleanFrom).magnitude <= 1f)
				AttemptTransitionToVerb(new CleanDebrisVerb(target));
			else if (!AttemptExecuteChild(new GotoCommand(executor.character, null, cleanFrom, forWork: true, skill: "Cleaning", withinDist: 0.25f)))
				Blocked(0);
		}
	}
}
