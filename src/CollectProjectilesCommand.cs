/*
 * Gathers the projectiles lying on a tile. CanExecute finds a nearby standing spot, stores it in
 * collectFrom, checks that it is walkable and reachable, and refuses while that spot is under fire
 * unless the order is micro. Tick repeats the under-fire check on every call and completes once
 * the tile has no actor. Otherwise it walks to the spot through a child GotoCommand or, within one
 * unit, starts a CollectProjectilesVerb. CanExecute has to run first, because it fills
 * collectFrom.
 */
using System;
using UnityEngine;

public class CollectProjectilesCommand : Command
{
	public const int COLLECT_PROJECTILES_BLOCKED_UNDER_FIRE = 5000;

	ProjectileTile target;

	TilePos collectFrom;


	public CollectProjectilesCommand(Actor owner, ProjectileTile target) : base(owner)
	{
		this.target = target;
	}

	public CollectProjectilesCommand(OctSaveInitializer initializer) : base(initializer) { }

    public override float GetHeuristic(CommandCharacterFacet forExecutor)
	{
		return (target.tilePos - forExecutor.character.tilePos).magnitude;
	}

	public override void VisitFuturePathTargets(CommandCharacterFacet forExecutor, Action<Vector3> visitor)
	{
		visitor(target.tilePos);
	}

	public override string ToString()
	{
		return "Collecting Projectiles";
	}

	public override string GetBlockedReason(int code)
	{
		// Maps the under-fire code to display text; every other code is resolved by the base
		// class.
		switch (code) {
			case COLLECT_PROJECTILES_BLOCKED_UNDER_FIRE: return "Under Fire";
			default: return base.GetBlockedReason(code);
		}
	}

	public override bool CanExecute(CommandCharacterFacet forExecutor, OctScriptContext castingContext = null, Command parent = null,
		bool micro = false)
	{
		if (!base.CanExecute(forExecutor, castingContext, parent, micro))
			return false;

		if (target == null)
			return false;
		// No prop blockers are passed here, unlike in CleanTileCommand; on success the spot is
		// written into collectFrom.
		if (!Manager<PathingManager>.Instance.ClosestNavSpot(forExecutor.actor, target.tilePos, ref collectFrom, BlockingQuery.Pathing,
			true, false, null, CleanTileCommand.CLEAN_DEBRIS_COMMAND_BLOCKED_TOO_SOON))
		{
			BlockedFor(forExecutor, COMMAND_BLOCKED_UNREACHABLE);
			return false;
		}
		// A second check that the chosen spot itself is walkable and reachable for this actor.
		if (!Manager<PathingManager>.Instance.IsWalkableAndReachable(forExecutor.actor, collectFrom))
		{
			BlockedFor(forExecutor, COMMAND_BLOCKED_UNREACHABLE);
			return false;
		}
		if (Manager<ProjectileManager>.Instance.UnderFire(collectFrom) && !micro)
		{
			BlockedFor(forExecutor, COLLECT_PROJECTILES_BLOCKED_UNDER_FIRE);
			return false;
		}

		return true;
	}

	public override void Tick(float dt)
	{
		base.Tick(dt);

		// Runs before anything else, so fire stops the command during the walk or the verb; micro
		// executors ignore it.
		if (!executor.micro && Manager<ProjectileManager>.Instance.UnderFire(collectFrom))
		{
			Blocked(COLLECT_PROJECTILES_BLOCKED_UNDER_FIRE);
			return;
		}

		// A tile with no actor left ends the command as complete.
		if (target.GetActor() == null)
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

		if (bodyVerb == null) {
			// Within 1 unit horizontally counts as arrived, wider than the Goto's 0.25, so a
			// finished walk goes straight to collecting.
			if (OctoberMath.DiffIgnoreFloorHeight(executor.actor.pos, collectFrom).magnitude <= 1f)
				AttemptTransitionToVerb(new CollectProjectilesVerb(target));
			else if (!AttemptExecuteChild(new GotoCommand(executor.character, null, collectFrom, forWork: true, skill: "Cleaning",
				withinDist: 0.25f)))
				Blocked(0);
		}
	}
}
