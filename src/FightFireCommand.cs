/*
 * Puts out fire on one tile. The command registers with the FireManager when built and unregisters
 * in Destroy. CanExecute picks a reachable spot with line of sight to the tile, ignoring the prop
 * and foliage standing on it, and stores it in fightFrom. Tick completes once the tile stops
 * burning; until then it walks there through a GotoCommand child and then runs a FightFireVerb.
 */
using UnityEngine;

public class FightFireCommand : Command {
	public TilePos tile { get; private set; }
	TilePos fightFrom;

	public FightFireCommand(OctSaveInitializer initializer) : base(initializer) { }

	public FightFireCommand (Actor owner, TilePos tile) : base(owner) {
		this.tile = tile;
		Manager<FireManager>.Instance.AddFightCommand(this);
	}

	protected override void Destroy () {
		Manager<FireManager>.Instance.RemoveFightCommand(this);
		base.Destroy();
	}

	public override string ToString () {
		return "Fighting Fire";
	}

	public override float GetPriority (CommandCharacterFacet forExecutor) {
		Vector3 diff = forExecutor.character.pos - (Vector3)tile;
		// The lerp factor is 1/(distance + 1), so a character standing on the tile gets -20, one
		// at distance 1 gets -15, and far characters approach -10.
		return Mathf.Lerp(-10f, -20f, 1f / (diff.magnitude + 1f));
	}

	public override bool CanExecute (CommandCharacterFacet forExecutor, OctScriptContext castingContext = null, Command parent = null, bool micro = false) {
		if (!base.CanExecute(forExecutor, castingContext, parent, micro)) {
			return false;
		}

		// The pooled blocker list is freed right after the nav spot query. The query writes
		// fightFrom by reference.
		var ignoreActors = Manager<PathingManager>.Instance.AllocBlockerList();
		var propActor = Manager<PathingManager>.Instance.GetProp(forExecutor.actor, tile, BlockingQuery.Pathing) as PropActor;
		if (propActor != null) {
			ignoreActors.Add(propActor);
		}
		var foliage = Manager<FoliageManager>.Instance.FoliageAt(tile);
		if (foliage != null) {
			ignoreActors.Add(foliage);
		}
		var success = Manager<PathingManager>.Instance.ClosestNavSpot(forExecutor.actor, tile, ref fightFrom, BlockingQuery.Pathing, lineOfSight: true, validLineOfSightBlockers: ignoreActors);
		Manager<PathingManager>.Instance.FreeBlockerList(ignoreActors);
		if (!success) {
			BlockedFor(forExecutor, COMMAND_BLOCKED_UNREACHABLE);
			return false;
		}
		return true;
	}

	public override void Tick(float dt) {
		base.Tick(dt);
		
		if (!Manager<FireManager>.Instance.OnFire(tile)) {
			Complete();
			return;
		}

		if (bodyVerb != null) {
			if (bodyVerb.complete) {
				bodyVerb = null;
			} else if (bodyVerb.interrupted) {
				Blocked();
				return;
			} else if (bodyVerb.failed) {
				Blocked();
				return;
			}
		}

		if (bodyVerb == null) {
			// The fire verb starts only within 0.5 of fightFrom; otherwise a goto child is tried,
			// and the command blocks if it is refused.
			if (OctoberMath.DiffIgnoreFloorHeight(executor.actor.pos, fightFrom).magnitude <= 0.5f) {
				AttemptTransitionToVerb(new FightFireVerb(tile));
			} else {
				if (!AttemptExecuteChild(new GotoCommand(executor.character, null, (Vector3)fightFrom))) {
					Blocked();
				}
			}
		}
	}

}
