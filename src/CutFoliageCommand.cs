/*
 * Orders a character to cut one foliage. For the player faction, the constructor marks the target
 * with a logging icon and also reports a tip action; PostLoad puts the icon back after loading. To
 * run, the character needs a primary weapon with a "Damage" stat and a reachable target. Tick
 * walks to within 0.25 and runs CutFoliageVerb. The command completes when that verb completes or
 * the foliage is gone, and blocks on any interruption or failure.
 */
using UnityEngine;


public class CutFoliageCommand : Command {
	public Foliage target { get; private set; }

	public override string RelevantSkill() {
		return "Logging";
	}

	public CutFoliageCommand(OctSaveInitializer initializer) : base(initializer) {
	}

	public CutFoliageCommand(Actor owner, Foliage target) : base(owner) {
		this.target = target;
		// Only commands of the player faction put an icon on the target.
		if (Manager<FactionManager>.Instance.IsPlayerFaction(faction)) {
			AddIconToTarget("Oct.Commands.Icons.Logging", target);
		}
		Manager<TipsManager>.Instance.PerformedAction("Oct.Tips.Logging.Cut");
	}

	/// <summary>
	/// The save-initializer constructor adds no icon, so it is added again here for player-faction
	/// commands.
	/// </summary>
	public override void PostLoad() {
		base.PostLoad();
		if (Manager<FactionManager>.Instance.IsPlayerFaction(faction)) {
			AddIconToTarget("Oct.Commands.Icons.Logging", target);
		}
	}

	/// <summary>
	/// Heuristic is the straight-line distance to the foliage, not the path length.
	/// </summary>
	public override float GetHeuristic(CommandCharacterFacet forExecutor) {
		return (target.pos - forExecutor.character.pos).magnitude;
	}

	public override void VisitFuturePathTargets(CommandCharacterFacet forExecutor, System.Action<Vector3> visitor) {
		visitor(target.pos);
	}

	public override string ToString() {
		if (target != null) {
			return "Cutting " + target.GetName();
		}
		return "Cutting Foliage";
	}

	public override bool CanExecute(CommandCharacterFacet forExecutor, OctScriptContext castingContext = null, Command parent = null, bool micro = false) {
		if (!base.CanExecute(forExecutor, castingContext, parent, micro)) {
			return false;
		}
		InstancedItem weapon = forExecutor.character.inventory.GetEquipped("Primary") as InstancedItem;
		if (weapon == null) {
			BlockedFor(forExecutor, COMMAND_BLOCKED_REQUIRES_WEAPON);
			return false;
		}
		if (!weapon.HasStat("Damage")) {
			BlockedFor(forExecutor, COMMAND_BLOCKED_REQUIRES_WEAPON);
			return false;
		}
		if (!target.CanPathTo(forExecutor.actor)) {
			BlockedFor(forExecutor, COMMAND_BLOCKED_UNREACHABLE);
			return false;
		}
		return true;
	}

	public override void Tick(float dt) {
		base.Tick(dt);
		// A missing or destroyed target counts as finished, not as blocked.
		if (target == null || target.destroyed) {
			Complete();
			return;
		}
		if (bodyVerb != null) {
			// A completed walk is cleared so the cut can start; a completed CutFoliageVerb ends
			// the command. Interruptions and failures block instead of retrying, and only a failed
			// walk reports a path failure (other failures report code 0).
			if (bodyVerb.complete) {
				if (bodyVerb is GotoVerb) {
					bodyVerb = null;
				} else if (bodyVerb is CutFoliageVerb) {
					Complete();
					return;
				}
			} else if (bodyVerb.interrupted) {
				Blocked();
				return;
			} else if (bodyVerb.failed) {
				Blocked(bodyVerb is GotoVerb ? COMMAND_BLOCKED_PATH_FAILED : 0);
				return;
			}
		}
		if (bodyVerb == null) {
			// Example: at distance 0.25 or less the cut starts; at 0.3 the character walks first.
			if (target.GetPathingTargetDistance(executor.actor) <= 0.25f) {
				AttemptTransitionToVerb(new CutFoliageVerb(target));
			} else {
				AttemptTransitionToVerb(new GotoVerb(target, target.pos, true, "Logging"));
			}
		}
	}

	/// <summary>
	/// Gives the target's name as the noun, or the caller's default when there is no target.
	/// </summary>
	public override string GetCommandNoun(string defaultNoun) {
		if (target != null) {
			return target.GetName();
		}
		return defaultNoun;
	}
}
