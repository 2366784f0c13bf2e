/*
 * Repairs a prop in work strokes driven by animation events: Assigned faces the target, draws the
 * primary item and starts a build or till animation, and each "Build" notification rolls skill to
 * add health to the target and award experience. Tick only decides when to stop: it fails if the
 * target is gone or lacks required repair items and completes at three quarters of max health.
 * Unassigned stows the drawn item.
 */
using UnityEngine;

public class RepairVerb : Verb {
	private PropActor target;
	private string skill;

    public RepairVerb(PropActor target, string skill) {
		this.target = target;
		this.skill = skill;
	}

	public RepairVerb(OctSaveInitializer initializer) : base(initializer) {
    }

    protected override void Assigned(Verb previousVerb) {
		base.Assigned(previousVerb);
		executor.character.SetForward((target.pos - executor.actor.pos).normalized);
		Character character = executor.actor as Character;
		character.inventory.Draw("Primary");
		// Any skill other than "Building" uses the till animation.
		character.animations.PlayAnimation(skill == "Building" ? "Armature|Build" : "Armature|Till");
		RollRate(skill, 1f, true);
	}

	protected override void Unassigned(VerbCharacterFacet from, Verb nextVerb) {
		from.character.inventory.Stow("Primary");
		base.Unassigned(from, nextVerb);
	}

    public override void Notify(string message) {
        base.Notify(message);
		if (message == "Build") {
			RollRate(skill, 1f, true);
			Manager<CameraManager>.Instance.TriggerCameraShake(executor.character, 0.125f);
			Character character = executor.actor as Character;
			// A better distributed roll gives a weaker work emitter, since the intensity is one
			// minus the roll.
			Manager<DebrisManager>.Instance.MaybeSpawnEmitter("Work", character.pos + Vector3.up * 0.5f + character.rot.forward * 0.5f, 1f - character.DistributedRoll(skill, 0.75f, 1f));
			if (character.SuccessRoll(skill, 0.5f, 1f)) {
				// Harder targets raise the roll's baseline, which is set 0.25 below the
				// difficulty.
				float d = character.DistributedRoll(skill, target.type.difficulty - 0.25f);
				// Example: d 0.5, multiplier 0.1, max health 200 gives 20 health; d 0.1 would give
				// 4, raised to the floor of 10.
				target.Repair(Mathf.Max(10f, d * target.type.progressMultiplier * 2f * target.type.maxHealth));
				character.AwardExperience(skill, 2f);
			} else {
				// A failed stroke awards more experience than a successful one.
				character.AwardExperience(skill, 3.3333333f);
			}
        }
    }

	public override void Tick(float dt) {
		base.Tick(dt);
		if (target == null || target.destroyed) {
			Failed();
			return;
		}
		// Compared after rounding: health 149.6 rounds to 150 and meets 75% of a 200 maximum, so
		// the job completes.
		if (Mathf.RoundToInt(target.health) >= Mathf.RoundToInt(target.GetMaxHealth() * 0.75f)) {
			Complete();
			return;
		}
		// The job fails only when the prop names a repair item filter and its inventory holds no
		// matching item.
		if (target.type.repairItemFilter != null && target.inventory.CountByFilter(target.type.repairItemFilter) == 0) {
			Failed();
			return;
		}
    }
}
