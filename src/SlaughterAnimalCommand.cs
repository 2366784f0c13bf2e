/*
 * Slaughters an animal with the executor's primary weapon, which must carry a Damage stat. The
 * weapon is drawn when the command is assigned, and everything is stowed when it is unassigned.
 * Each Tick walks to melee range, runs SlaughterAnimalVerb, and completes once the target is dead
 * and no verb is running.
 */
using UnityEngine;

public class SlaughterAnimalCommand : Command
{
	private Character target;

	public override string RelevantSkill() { return "Ranching"; }

	public SlaughterAnimalCommand(OctSaveInitializer initializer) : base(initializer) {}
	public SlaughterAnimalCommand(Actor owner, Character target) : base(owner) {
		this.target = target;
	}

	public override string ToString() {
		if (target != null) {
			return "Slaughtering " + target.GetName();
		}
		return "Slaughtering";
	}

	/// <summary>
	/// A living target must be an animal of the command's faction. A dead one stays valid only
	/// while an executor holds the command, so a slaughter in progress can finish but an unassigned
	/// one is dropped.
	/// </summary>
	public override bool Valid() {
		if (!base.Valid()) return false;

		if (target == null) return false;
		if (target.destroyed) return false;
		if (target.offMap) return false;
		if (target.type.genus != CharacterType.Genus.Animal) return false;
		if (target.dead) {
			if (executor == null) return false;
		}
		else {
			if (target.faction != faction) return false;
		}
		return true;
	}

	public override bool CanExecute(CommandCharacterFacet forExecutor, OctScriptContext castingContext = null, Command parent = null, bool micro = false) {
		if (!base.CanExecute(forExecutor, castingContext, parent, micro)) return false;

		// The weapon must be an InstancedItem in the Primary slot carrying a Damage stat; both
		// failures use the same requires-weapon reason.
		var weapon = forExecutor.character.inventory.GetEquipped("Primary") as InstancedItem;
		if (weapon == null) {
			BlockedFor(forExecutor, COMMAND_BLOCKED_REQUIRES_WEAPON, null);
			return false;
		}
		if (!weapon.HasStat("Damage")) {
			BlockedFor(forExecutor, COMMAND_BLOCKED_REQUIRES_WEAPON, null);
			return false;
		}

		return true;
	}

	protected override bool Assigned(OctScriptContext castingContext) {
		if (!base.Assigned(castingContext)) return false;
		executor.character.inventory.Draw("Primary");

		return true;
	}

	protected override void Unassigned(CommandCharacterFacet from) {
		from.character.inventory.StowAll();
		base.Unassigned(from);
	}

	public override void Tick(float dt) {
		base.Tick(dt);

		var character = (Character)executor.actor;
		if (bodyVerb != null) {
			if (bodyVerb.complete) {
				bodyVerb = null;
			} else if (bodyVerb.interrupted) {
				bodyVerb = null;
			} else if (bodyVerb.failed) {
				if (bodyVerb is GotoVerb) {
					Blocked(COMMAND_BLOCKED_PATH_FAILED, null); return;
				}
				Cancel(); return;
			}
		}

		if (target.dead) {
			if (bodyVerb == null) {
				Complete();
			}
			return;
		}

		if (bodyVerb == null) {
			var targetPos = target.pos;
			// Melee range is 0.75 measured flat, ignoring floor height; the walk uses the same
			// value as its finish distance so arrival lands inside it.
			if (OctoberMath.DiffIgnoreFloorHeight(targetPos, executor.character.pos).magnitude > /*meleeRange*/0.75f) {
				AttemptTransitionToVerb(new GotoVerb(
					// target
					target,
					// targetPos
					target.pos,
					// allowPartialCompletion
					true,
					// relevantSkill
					"Ranching",
					// completeDist
					/*meleeRange*/ 0.75f
				));
			} else {
				AttemptTransitionToVerb(new SlaughterAnimalVerb(target));
			}
		}
	}
}
