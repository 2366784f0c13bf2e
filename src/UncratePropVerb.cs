/*
 * Uncrates a placed prop. Each "Build" notification plays effects and rolls Building, and each
 * success adds progress until it reaches 1 and the prop's pending placement is uncrated. Tick only
 * checks that the target, its placement and its crate still exist, and fails the verb otherwise.
 */
using UnityEngine;

public class UncratePropVerb : Verb {
	public PropActor target { get; private set; }
	public float progress { get; private set; }

	public UncratePropVerb(PropActor target) {
		this.target = target;
	}

	public UncratePropVerb(OctSaveInitializer initializer) {

	}

	protected override void Assigned(Verb previousVerb) {
		base.Assigned(previousVerb);

		executor.character.animations.PlayAnimation("Armature|Build");
		RollRate("Building", 0.5f);
		executor.character.inventory.Draw("Primary");
	}

	protected override void Unassigned(VerbCharacterFacet from, Verb nextVerb) {
		from.character.inventory.Stow("Primary");
		base.Unassigned(from, nextVerb);
	}

	public override void Notify(string message) {
		base.Notify(message);
		if (message == "Build") {
			RollRate("Building", 0.5f);
			Manager<AudioManager>.Instance.PlayOneShot(executor.actor.pos, Manager<AudioManager>.Instance.global.GetHandle("Construct"));
			Manager<CameraManager>.Instance.TriggerCameraShake(executor.character, 0.125f);
			var visitee = (Character) executor.actor;
			// The debris emitter is placed half a unit up and half a unit ahead of the executor.
			Manager<DebrisManager>.Instance.MaybeSpawnEmitter("Work", visitee.pos + Vector3.up * 0.5f + visitee.rot.forward * 0.5f, 1f - visitee.DistributedRoll( "Building", 0.75f));
			if (visitee.SuccessRoll("Building", 0.5f, 1.0f)) {
				visitee.AwardExperience("Building", 2.0f);
				// Each success adds twice the type's multiplier plus 0.001; for example,
				// multiplier 0.1 adds 0.201, so five successes reach 1.005 and uncrate.
				progress += target.type.progressMultiplier * 2.0f + 0.001f;
				if (progress >= 1.0f) {
					target.newPlacementFor.Uncrate();
					// If the verb is already complete by now, Complete is not called again.
					if (complete) {
						return;
					}
					Complete();
					return;
				}
			} else {
				visitee.AwardExperience("Building", 10.0f/3.0f);
			}
		}
	}

	public override void Tick(float dt) {
		base.Tick(dt);

		if (target == null) {
			Failed();
			return;
		}

		if (target.destroyed) {
			Failed();
			return;
		}

		if (target.newPlacementFor == null) {
			Failed();
			return;
		}

		if (target.newPlacementFor.inCrate == null) {
			Failed();
			return;
		}
	}
}
