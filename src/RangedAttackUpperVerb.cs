/*
 * Runs a ranged attack as a layered verb over a movement or idle body verb: it plays the attack
 * animation, waits for a fire time, then solves a launch vector with speed jitter, optional target
 * leading, an accuracy roll and an optional friendly-fire trace before spawning a projectile. The
 * two timestamps set in the constructors drive Tick: timeToFire is zeroed once a shot is resolved,
 * and the verb then completes at timeToComplete. A missed roll with bystander risk, or a non-enemy
 * in the line of fire, rearms both timers for another attempt, and the third such attempt fails
 * the verb.
 */
using System;
using UnityEngine;

public class RangedAttackUpperVerb : UpperVerb {
	public CharacterRangedAttackType attack { get; private set; }

	private Actor target;
	private Vector3 targetPos;
	private RangedAttackSafety safety;
	/// <summary>
	/// Doubles as a state flag: a zero value means the shot has been resolved and Tick only waits
	/// for timeToComplete.
	/// </summary>
	public TimeStamp timeToFire { get; private set; }
	private TimeStamp timeToComplete;
	/// <summary>
	/// Counts held-fire attempts across retries; the risky-miss path and the blocked-shot path
	/// increment the same counter.
	/// </summary>
	private int tries;

	/// <summary>
	/// Both timers are measured from construction time, not from assignment, so any delay before
	/// the verb is assigned shortens the wait.
	/// </summary>
	public RangedAttackUpperVerb(Actor target, CharacterRangedAttackType attack, RangedAttackSafety safety = RangedAttackSafety.Combat) {
		this.target = target;
		this.attack = attack;
		this.safety = safety;
		timeToFire = Manager<TimeManager>.Instance.seconds + attack.fireAfter;
		timeToComplete = Manager<TimeManager>.Instance.seconds + attack.completeAfter;
	}

	/// <summary>
	/// With a fixed position the target stays null, so leading, bystander risk and the target case
	/// in the trace callback never apply.
	/// </summary>
	public RangedAttackUpperVerb(Vector3 targetPos, CharacterRangedAttackType attack, RangedAttackSafety safety = RangedAttackSafety.Combat) {
		this.targetPos = targetPos;
		this.attack = attack;
		this.safety = safety;
		timeToFire = Manager<TimeManager>.Instance.seconds + attack.fireAfter;
		timeToComplete = Manager<TimeManager>.Instance.seconds + attack.completeAfter;
	}

    public RangedAttackUpperVerb(OctSaveInitializer initializer) : base(initializer) {
    }

    public override bool CanTransitionTo(VerbCharacterFacet executor) {
		if (!base.CanTransitionTo(executor)) return false;
		if (attack == null) return false;
		return true;
	}

	protected override void Assigned(Verb previousVerb) {
		base.Assigned(previousVerb);
		executor.character.animations.PlayAnimation(attack.animation);
		// A linked ability that refuses to activate fails the verb immediately on assignment.
		if (attack != null && attack.ability != null) {
			Ability ability = executor.character.abilities.GetAbility(attack.ability);
			if (ability != null && !ability.TryActivate(false)) Failed();
		}
    }

	protected override void Unassigned(VerbCharacterFacet from, Verb nextVerb) {
		from.character.animations.StopAnimation(attack.animation);
		base.Unassigned(from, nextVerb);
	}

	public override void Tick(float dt) {
		base.Tick(dt);
		// Checked on every tick, including after the shot while waiting to complete, so losing the
		// ability to use the attack still fails the verb.
		if (!attack.CanUse(executor.character)) {
			Failed();
			return;
		}
		if (!timeToFire.IsZero()) {
            if (Manager<TimeManager>.Instance.seconds >= timeToFire) {
				timeToFire = TimeStamp.Zero;
				float maxDamage = attack.GetMaxDamage(executor.character);
				// Re-reads the target position at fire time so the shot aims where the target is
				// now.
				if (target != null) targetPos = target.GetTargetPos();
				Vector3 firePos = executor.character.GetRangedFirePos();
				Vector3 dPos = targetPos - firePos;
				float dist = dPos.magnitude;
				// Speed is scaled by the roll: a roll of 0.6 gives attack.speed * 0.8.
				float speed = attack.speed * (0.5f + attack.Roll(executor.character) * 0.5f);
				// Flight time is fixed here from the straight-line distance and reused after
				// scatter so the recomputed shot takes the same time to land.
				float timeToHit = dPos.magnitude / speed;
				Vector3 leadError = Vector3.zero;
				float riskError = 0f;
				if (target != null) {
					if (attack.lead) {
						if (target is Character targetCharacter) leadError = targetCharacter.LeadBy(timeToHit);
						targetPos += leadError;
					}
					// Bystander risk is only assessed for humanoid shooters and when safety checks
					// are on.
					if (executor.character.type.genus == CharacterType.Genus.Humanoid && safety != RangedAttackSafety.None) {
						riskError = executor.character.perception.GetBystanderRisk(target);
					}
				}
				ProjectileType projectile = attack.GetProjectileType(executor.character);
				Vector3 m = dPos.normalized * speed - 0.5f * ProjectileManager.ProjectileGravity * projectile.gravity * timeToHit;
				// Height difference in whole units times 0.1, clamped to ±0.5: firing from y 0.4
				// at a target at y 3.2 gives (3 - 0) * 0.1 = 0.3 extra failure.
				float error = Mathf.Clamp((Mathf.FloorToInt(targetPos.y) - Mathf.FloorToInt(firePos.y)) * 0.1f, -0.5f, 0.5f);
				// Example: at distance 10 with no risk and error 0.3, failure is 0.8 and the roll
				// threshold is 0.2; at distance 4 the sum 0.2 is clamped up to 0.5.
				float failure = Mathf.Clamp(dist / 20f + riskError + error, 0.5f, 1.5f);
				// A shot that leads a moving target uses the lower factor.
				float factor = leadError.magnitude > 0f ? 0.5f : 0.75f;
				if (executor.character.SuccessRoll(attack.Roll(executor.character), 1f - failure, factor)) {
					targetPos += UnityEngine.Random.onUnitSphere * 0.1f;
				} else if (riskError <= 0f) {
					targetPos += UnityEngine.Random.onUnitSphere * Mathf.Lerp(0.125f, 2f, dist / 20f);
				} else {
					// On the third held shot a player-faction shooter without a visible line may
					// say so, with a 30% chance.
					if (++tries == 3) {
						if (Manager<FactionManager>.Instance.IsPlayerFaction(executor.character.faction) && !executor.character.HasVisibleLine()) {
							if (UnityEngine.Random.value < 0.3f) executor.character.Speak("I don't have a clear shot!");
						}
						attack.Failed(executor.character);
						Failed();
					}
					timeToFire = Manager<TimeManager>.Instance.seconds + attack.fireAfter;
					timeToComplete = Manager<TimeManager>.Instance.seconds + attack.completeAfter;
					return;
				}
				// Re-solves the launch vector for the scattered point; dividing by the saved
				// timeToHit keeps the flight time unchanged, and subtracting half gravity times
				// that time makes the arc meet the point.
				dPos = targetPos - firePos;
				speed = dPos.magnitude / timeToHit;
				m = dPos.normalized * speed - 0.5f * ProjectileManager.ProjectileGravity * projectile.gravity * timeToHit;
				if (safety != RangedAttackSafety.None) {
					// The callback returns true for the target, the shooter, and non-enemy
					// characters hit while dir.y is non-negative; the actor of the returned hit is
					// then checked.
					Character firstCharacter = Manager<ProjectileManager>.Instance.Trace(projectile, executor.character, m, potHit => {
						if (potHit.actor == target) return true;
						if (potHit.actor != null && potHit.actor == executor.character) return true;
						if (potHit.actor is Character potCharacter && !executor.character.AreEnemies(potCharacter) && potHit.dir.y >= 0f) return true;
						return false;
					}).actor as Character;
					// A non-enemy as the first character counts as a blocked shot and goes through
					// the same three-attempt limit.
					if (firstCharacter != null && !executor.character.AreEnemies(firstCharacter)) {
						if (++tries == 3) {
							if (Manager<FactionManager>.Instance.IsPlayerFaction(executor.character.faction) && !executor.character.HasVisibleLine()) {
								executor.character.Speak(firstCharacter.GetShortName() + " is blocking my shot!");
							}
							attack.Failed(executor.character);
							Failed();
						}
						timeToFire = Manager<TimeManager>.Instance.seconds + attack.fireAfter;
						timeToComplete = Manager<TimeManager>.Instance.seconds + attack.completeAfter;
						return;
					}
				}
				// Damage is the attack's maximum scaled by a distributed roll of the attack's
				// skill.
				float damage = maxDamage * executor.character.DistributedDamageRoll(attack.Roll(executor.character));
				if (attack != null) {
					Manager<CameraManager>.Instance.TriggerCameraShake(executor.character, attack.cameraShake);
				} else {
					Manager<CameraManager>.Instance.TriggerCameraShake(executor.character, 0.03125f);
				}
				new ProjectileActor(executor.character, projectile, firePos, m, damage, attack.Use(executor.character), target);
				if (executor != null) {
					attack.Success(executor.character);
					executor.character.audio.PlayAudio(executor.character.GetAudioHandle(attack.sound), "Verb", false);
				}
			}
		} else if (Manager<TimeManager>.Instance.seconds >= timeToComplete) {
			Complete();
			return;
		}
    }

    /// <summary>
    /// Layers only over idle, goto, combat positioning and controlled body verbs; with no body verb
    /// it refuses.
    /// </summary>
    public override bool CanLayerOver(VerbCharacterFacet bodyVerbs) {
		Verb otherVerb = bodyVerbs.verb;
		if (otherVerb != null) {
			if (otherVerb is IdleVerb || otherVerb is GotoVerb || otherVerb is CombatPositioningVerb || otherVerb is ControlledVerb) return true;
		}
		return false;
	}
}
