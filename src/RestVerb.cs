/*
 * Keeps a character resting or sleeping: Assigned marks them resting, places them in the bed if
 * one was given, adds a healing modifier, hides the eyes and, for humanoids, spawns a sleeping
 * effect, and Unassigned reverses each of these. Each Tick derives a rest quality from bed and
 * indoor status, uses it to scale healing and Sleep recovery, wears the bed, and decides whether
 * rest may end from unconsciousness, pain, the rest command and the schedule. Entry requires
 * ToRestVerb or DownedVerb unless the type skips to rest; exit goes through FromRestVerb unless it
 * skips from rest.
 */
using UnityEngine;

public class RestVerb : Verb {
	private BedPropActor targetBed;
	private bool indoors;
	private StatModifier healing;
	private EffectActor sleepingEffect;
	/// <summary>
	/// End time for a micro-managed rest, set on first need and left zero otherwise.
	/// </summary>
	private TimeStamp until;

    public RestVerb(OctSaveInitializer initializer) : base(initializer) {
    }

    public RestVerb(BedPropActor bed) {
		targetBed = bed;
	}

	public override bool CanTransitionTo(VerbCharacterFacet executor) {
		return executor.verb is ToRestVerb or DownedVerb || executor.character.type.skipToRest;
	}

	public override Verb NextVerb() {
		if (executor.character.type.skipFromRest) return new IdleVerb();
		return new FromRestVerb();
	}

    public override bool CanInterrupt(Verb nextVerb) {
       if (nextVerb is DieVerb or DownedVerb) return true;
	   // Other verbs can interrupt only while pain is below 75% of tolerance.
	   return executor.character.stats.GetStatValue("Pain") < executor.character.stats.GetStatValue("Tolerance") * 0.75f;
    }

    protected override void Assigned(Verb previousVerb) {
		base.Assigned(previousVerb);
		Character character = executor.actor as Character;
		character.animations.PlayAnimation("Armature|Rest");
		character.SetResting(true);
		if (targetBed != null) character.SetInBed(targetBed);
		// Starts at zero; Tick sets the actual rate.
		healing = character.stats.AddStatModifier("HealthPerMinute", "Resting", 0f, -1f);
		character.SetCosmeticSlotHidden("Eyes", true);
		if (character.type.genus == CharacterType.Genus.Humanoid) sleepingEffect = Manager<EffectsManager>.Instance.InstanceEffect("Sleeping", new EffectPositioning(character, character.rot * new Vector3(0.125f, 0f, -0.275f)));
	}

	protected override void Unassigned(VerbCharacterFacet from, Verb nextVerb) {
		from.character.SetInBed(null);
		from.character.SetResting(false);
		from.character.stats.RemoveStatModifier(healing);
		healing = null;
		from.character.SetCosmeticSlotHidden("Eyes", false);
		if (sleepingEffect != null) {
			sleepingEffect.Stop();
			sleepingEffect = null;
		}
		base.Unassigned(from, nextVerb);
	}

	public override void Tick(float dt) {
		base.Tick(dt);
		Character character = executor.actor as Character;
		float quality = 1f;
		if (character.type.genus == CharacterType.Genus.Humanoid) {
			// No bed gives 0.707; a bed lerps from 0.707 to 1 by its sleep quality. Resting
			// outdoors multiplies by 0.707 again, so no bed outdoors is about 0.5.
			if (character.inBed == null) quality *= 0.707f; else quality *= Mathf.Lerp(0.707f, 1f, character.inBed.bedType.sleepQuality);
			bool indoors = false;
			if (Manager<RoomManager>.Instance.GetRoomAt(character.tilePos) is RoomActor room) indoors = room.indoors;
			if (!indoors) quality *= 0.707f;
		}
		if (character.inBed != null) {
			// A destroyed bed fails the rest.
			if (character.inBed.destroyed) {
				Failed();
				return;
			}
			// Resting wears the bed by an amount proportional to elapsed time.
			character.inBed.Damage(null, dt * 0.005787037f);
		}
		// Healing is quality * 0.05; when Food is at or below -75 the modifier keeps its previous
		// value.
		if (character.stats.GetStatValue("Food") > -75f) healing.SetModifier(quality * (0.5f / 10f));
		// Sleep recovery is scaled by quality and capped at quality * 100, so at quality 0.5 this
		// call cannot raise Sleep past 50.
		executor.character.stats.DeltaStat("Sleep", dt * quality * 0.2777778f, float.MinValue, quality * 100f);
		bool finish = true;
		if (executor.character.statusEffects.GetEffect("Unconscious") != null) {
			finish = false;
		} else if (executor.character.stats.GetStatValue("Pain") > executor.character.stats.GetStatValue("Tolerance") * 0.5f) {
			finish = false;
		} else if (executor.character.commands.command is RestCommand restCommand) {
			if (restCommand.restUntilHealed) {
				if (executor.character.stats.GetStatValue("Health") < executor.character.stats.GetStatMax("Health")) finish = false;
			} else if (executor.character.commands.micro) {
				// Picks an end time once, 240 seconds scaled by a random factor between 0.75 and
				// 1.25.
				if (until.IsZero()) until = Manager<TimeManager>.Instance.seconds + 240f * OctoberMath.DistributedRandom(0.75f, 1.25f, 2f);
				if (Manager<TimeManager>.Instance.seconds < until) finish = false;
			}
		}
		if (finish) {
			// With no schedule block, the Sleep needed to finish is 25 in daylight and 75
			// otherwise; a "sleep" block keeps resting, and any other block ends it.
			string blockName = executor.character.GetScheduleAt(-1);
			if (blockName == null) {
				if (Manager<TimeManager>.Instance.daylight >= 0f) {
					if (executor.character.stats.GetStatValue("Sleep") >= 25f) Complete();
				} else {
					if (executor.character.stats.GetStatValue("Sleep") >= 75f) Complete();
				}
			} else if (blockName != "sleep") {
				Complete();
			}
		}
    }
}
