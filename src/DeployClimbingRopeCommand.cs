/*
 * Has a character throw a climbing rope onto a climb pathing link. The command is valid while the
 * link exists and has a linkedFrom tile. It can run when that tile is walkable and reachable and
 * the Secondary slot holds a climbing rope item. Tick completes once the link's projectile has
 * landed. While no projectile exists, it re-checks the rope each tick, walks to within 0.25 of the
 * link and then starts DeployClimbingRopeVerb.
 */
using UnityEngine;


public class DeployClimbingRopeCommand : Command {
	/// <summary>
	/// Block code 5000, which GetBlockedReason maps to "Requires Climbing Rope".
	/// </summary>
	public int DEPLOY_CLIMBING_ROPE_COMMAND_BLOCKED_REQUIRES_CLIMBING_ROPE = 5000;

	ClimbPropPathingLinkInstance target;
	
	public override string RelevantSkill() {
		return "Guarding";
	}

	public DeployClimbingRopeCommand( Actor owner, ClimbPropPathingLinkInstance target ) : base( owner ) {
		this.target = target;
	}

	public DeployClimbingRopeCommand(OctSaveInitializer initializer) : base(initializer) {
	}

	public override void VisitFuturePathTargets(CommandCharacterFacet forExecutor, System.Action<Vector3> visitor) {
		visitor(target.GetPosition());
	}

	public override string ToString() {
		return "Deploying Climbing Rope";
	}

	public override bool Valid() {
		if (!base.Valid()) {
			return false;
		}
		if (target.destroyed) {
			return false;
		}
		// A link with no linkedFrom tile has no spot to deploy from, so the command is invalid.
		if (target.linkedFrom == TilePos.Invalid) {
			return false;
		}
		return true;
	}

	public override string GetBlockedReason(int code) {
		if (code == DEPLOY_CLIMBING_ROPE_COMMAND_BLOCKED_REQUIRES_CLIMBING_ROPE) {
			return "Requires Climbing Rope";
		}
		return base.GetBlockedReason(code);
	}

	public override bool CanExecute(CommandCharacterFacet forExecutor, OctScriptContext castingContext = null, Command parent = null, bool micro = false) {
		if (!base.CanExecute(forExecutor, castingContext, parent, micro)) {
			return false;
		}
		// Reachability is tested against the linkedFrom tile, not against the link's own position.
		if (!Manager<PathingManager>.Instance.IsWalkableAndReachable(forExecutor.actor, target.linkedFrom)) {
			BlockedFor(forExecutor, COMMAND_BLOCKED_UNREACHABLE);
			return false;
		}
		InstancedItem item = forExecutor.character.inventory.GetEquipped("Secondary") as InstancedItem;
		if (item == null) {
			BlockedFor(forExecutor, DEPLOY_CLIMBING_ROPE_COMMAND_BLOCKED_REQUIRES_CLIMBING_ROPE);
			return false;
		}
		if (!(item.type is ClimbingRopeInstancedItemType)) {
			BlockedFor(forExecutor, DEPLOY_CLIMBING_ROPE_COMMAND_BLOCKED_REQUIRES_CLIMBING_ROPE);
			return false;
		}
		return true;
	}

	public override void Tick(float dt) {
		base.Tick(dt);
		// Once a projectile exists, the equipment check is skipped, since the rope has already
		// left the slot. The command completes only after the projectile stops flying.
		if (target.projectile != null) {
			if (!target.projectile.inFlight) {
				Complete();
				return;
			}
		} else {
			InstancedItem item = executor.character.inventory.GetEquipped("Secondary") as InstancedItem;
			if (item == null) {
				Blocked(DEPLOY_CLIMBING_ROPE_COMMAND_BLOCKED_REQUIRES_CLIMBING_ROPE);
				return;
			}
			if (!(item.type is ClimbingRopeInstancedItemType)) {
				Blocked(DEPLOY_CLIMBING_ROPE_COMMAND_BLOCKED_REQUIRES_CLIMBING_ROPE);
				return;
			}
		}
		if (bodyVerb != null) {
			if (bodyVerb.complete) {
				bodyVerb = null;
			} else if (bodyVerb.interrupted) {
				bodyVerb = null;
			} else if (bodyVerb.failed) {
				if (bodyVerb is GotoVerb) {
					Blocked(Command.COMMAND_BLOCKED_PATH_FAILED);
					return;
				} else if (bodyVerb is DeployClimbingRopeVerb) {
					Blocked(DEPLOY_CLIMBING_ROPE_COMMAND_BLOCKED_REQUIRES_CLIMBING_ROPE);
					return;
				} else {
					bodyVerb = null;
				}
			}
		}
		if (bodyVerb == null) {
			if (target.GetPathingTargetDistance(executor.character) > 0.25f) {
				AttemptTransitionToVerb(new GotoVerb(target, target.GetPosition(), true, "Guarding"));
			} else {
				// The verb gets true only when this is the executor's current command and the
				// executor is in micro mode.
				AttemptTransitionToVerb(new DeployClimbingRopeVerb(target, executor.command == this && executor.micro));
			}
		}
	}
}
