/*
 * Sends a character to cut a climbing rope projectile. The command is valid while the projectile
 * exists and still has a path link, and can run when that link is reachable. Each tick hands the
 * work to a child FightCommand aimed at the projectile and blocks when that child cannot be
 * started.
 */
using UnityEngine;


public class CutClimbingRopeCommand : Command {
	ClimbingRopeProjectileActor target;
	
	public override string RelevantSkill() {
		return "Guarding";
	}

	public CutClimbingRopeCommand( Actor owner, ClimbingRopeProjectileActor target ) : base( owner ) {
		this.target = target;
	}
	
	public CutClimbingRopeCommand(OctSaveInitializer initializer) : base(initializer) {
	}

	public override void VisitFuturePathTargets(CommandCharacterFacet forExecutor, System.Action<Vector3> visitor) {
		// Path targets come from the rope's path link, not from the projectile itself, matching
		// the reachability check in CanExecute.
		visitor(target.pathLink.GetPosition());
	}


	public override string ToString() {
		return "Cutting Climbing Rope";
	}

	public override bool Valid() {
		if (!base.Valid()) {
			return false;
		}
		if (target.destroyed) {
			return false;
		}
		if (target.pathLink == null) {
			return false;
		}
		return true;
	}

	public override bool CanExecute(CommandCharacterFacet forExecutor, OctScriptContext castingContext = null, Command parent = null, bool micro = false) {
		if (!base.CanExecute(forExecutor, castingContext, parent, micro)) {
			return false;
		}
		if (!target.pathLink.CanPathTo(forExecutor.actor)) {
			BlockedFor(forExecutor, COMMAND_BLOCKED_UNREACHABLE);
			return false;
		}
		return true;
	}

	public override void Tick(float dt) {
		base.Tick(dt);
		// Attempted again on every tick.
		if (!AttemptExecuteChild(new FightCommand(executor.character, target))) {
			Blocked();
			return;
		}
	}
}
