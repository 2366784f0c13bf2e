/*
 * Runs a full-body ranged attack with the same fire-time ballistic solve, accuracy roll and
 * friendly-fire trace as RangedAttackUpperVerb, but it turns the character toward the target on
 * every tick and gives up on the first risky miss or blocked shot instead of retrying. The
 * constructors set timeToFire and timeToComplete from construction time; Tick fires once
 * timeToFire passes, zeroes it, then completes when timeToComplete passes. Its accuracy is looser,
 * with factors 0.95 or 0.75 and a minimum miss scatter of 0.25.
 */
using UnityEngine;

public class RangedAttackVerb : Verb {
	private Actor target;
	private Vector3 targetPos;
	private CharacterRangedAttackType attack;
	private RangedAttackSafety safety;
	public TimeStamp timeToFire { get; private set; }
	private TimeStamp timeToComplete;

    public RangedAttackVerb(Actor target, CharacterRangedAttackType attack, RangedAttackSafety safety = RangedAttackSafety.Combat) {
		this.target = target;
		this.attack = attack;
		this.safety = safety;
		timeToFire = Manager<TimeManager>.Instance.seconds + attack.fireAfter;
		timeToComplete = Manager<TimeManager>.Instance.seconds + attack.completeAfter;
	}

	public RangedAttackVerb(Vector3 targetPos, CharacterRangedAttackType attack, RangedAttackSafety safety = RangedAttackSafety.Combat) {
		this.targetPos = targetPos;
		this.attack = attack;
		this.safety = safety;
		timeToFire = Manager<TimeManager>.Instance.seconds + attack.fireAfter;
		timeToComplete = Manager<TimeManager>.Instance.seconds + attack.completeAfter;
	}

    public RangedAttackVerb(OctSaveInitializer initializer) : base(initializer) {
    }

    protected override void Assigned(Verb previousVerb) {
		base.Assigned(previousVerb);
		// The animation plays at the attack's own speed setting.
		executor.character.animations.PlayAnimation(attack.animation, attack.animationSpeed);
    }

	protected override void Unassigned(VerbCharacterFacet from, Verb nextVerb) {
		from.character.animations.StopAnimation(attack.animation);
		base.Unassigned(from, nextVerb);
	}

	public override void Tick(float dt) {
		base.Tick(dt);
		// Facing is refreshed every tick, before and after the shot, so the character tracks a
		// moving target.
		if (target != null) targetPos = target.GetTargetPos();
		executor.character.SetForward((targetPos - executor.actor.pos).normalized);
		// A zero timeToFire marks the shot as resolved, leaving only the completion wait.
		if (!timeToFire.IsZero()) {
            if (Manager<TimeManager>.Instance.seconds >= timeToFire) {
				timeToFire = TimeStamp.Zero;
				float maxDamage = attack.GetMaxDamage(executor.character);
				if (target != null) targetPos = target.GetTargetPos();
				Vector3 firePos = executor.character.GetRangedFirePos();
				Vector3 dPos = targetPos - firePos;
				float dist = dPos.magnitude;
				// Speed is scaled by the roll: a roll of 0.6 gives attack.speed * 0.8.
				float speed = attack.speed * (0.5f + attack.Roll(executor.character) * 0.5f);
				// This flight time is kept for the re-solve after scatter.
				float timeToHit = dPos.magnitude / speed;
				Vector3 leadError = Vector3.zero;
				float riskError = 0f;
				if (target != null) {
					if (attack.lead) {
						if (target is Character targetCharacter) leadError = targetCharacter.LeadBy(timeToHit);
						targetPos += leadError;
					}
					// Bystander risk is assessed for any humanoid shooter, whatever the safety
					// setting.
					if (executor.character.type.genus == CharacterType.Genus.Humanoid) {
						riskError = executor.character.perception.GetBystanderRisk(target);
					}
				}
				ProjectileType projectile = attack.GetProjectileType(executor.character);
				Vector3 m = dPos.normalized * speed - 0.5f * ProjectileManager.ProjectileGravity * projectile.gravity * timeToHit;
				// Height difference in whole units times 0.1, clamped to ±0.5, raising failure
				// when shooting upward.
				float error = Mathf.Clamp((Mathf.FloorToInt(targetPos.y) - Mathf.FloorToInt(firePos.y)) * 0.1f, -0.5f, 0.5f);
				// Example: distance 10, no risk, error 0 gives failure 0.5 and a roll threshold of
				// 0.5; distance 30 clamps failure to 1.5.
				float failure = Mathf.Clamp(dist / 20f + riskError + error, 0.5f, 1.5f);
				float factor = leadError.magnitude > 0f ? 0.75f : 0.95f;
				if (executor.character.SuccessRoll(attack.Roll(executor.character), 1f - failure, factor)) {
					targetPos += UnityEngine.Random.onUnitSphere * 0.1f;
				} else if (riskError <= 0f) {
					// A miss without bystander risk scatters by 0.25 at point blank up to 2 at 20
					// units or more.
					targetPos += UnityEngine.Random.onUnitSphere * Mathf.Lerp(0.25f, 2f, dist / 20f);
				} else {
					// A miss with bystander risk ends the attack at once; only a player-faction
					// shooter without a visible line speaks.
					if (Manager<FactionManager>.Instance.IsPlayerFaction(executor.character.faction) && !executor.character.HasVisibleLine()) executor.character.Speak("No shot!");
					attack.Failed(executor.character);
					Failed();
					return;
				}
				dPos = targetPos - firePos;
				speed = dPos.magnitude / timeToHit;
				// Re-solves the launch vector for the scattered point while keeping the original
				// flight time.
				m = dPos.normalized * speed - 0.5f * ProjectileManager.ProjectileGravity * projectile.gravity * timeToHit;
				if (safety != RangedAttackSafety.None) {
					// The callback returns true for the shooter and for non-enemy characters hit
					// while dir.y is non-negative; the actor of the returned hit is then checked.
					Character firstCharacter = Manager<ProjectileManager>.Instance.Trace(projectile, executor.character, m, potHit => {
						if (potHit.actor != null && potHit.actor == executor.character) return true;
						if (potHit.actor is Character potCharacter && !executor.character.AreEnemies(potCharacter) && potHit.dir.y >= 0f) return true;
						return false;
					}).actor as Character;
					// A non-enemy as the first character hit cancels the attack without firing.
					if (firstCharacter != null && !executor.character.AreEnemies(firstCharacter)) {
						if (Manager<FactionManager>.Instance.IsPlayerFaction(executor.character.faction) && !executor.character.HasVisibleLine()) {
							executor.character.Speak(firstCharacter.GetShortName() + " is blocking my shot!");
						}
						attack.Failed(executor.character);
						Failed();
						return;
					}
				}
				float damage = maxDamage * executor.character.DistributedDamageRoll(attack.Roll(executor.character));
				if (attack != null) {
					Manager<CameraManager>.Instance.TriggerCameraShake(executor.character, attack.cameraShake);
				} else {
					Manager<CameraManager>.Instance.TriggerCameraShake(executor.character, 0.03125f);
				}
				new ProjectileActor(executor.character, projectile, firePos, m, damage, attack.Use(executor.character), target);
				attack.Success(executor.character);
				executor.character.audio.PlayAudio(executor.character.GetAudioHandle(attack.sound), "Verb", false);
            }
		} else if (Manager<TimeManager>.Instance.seconds >= timeToComplete) {
			Complete();
			return;
		}
    }
}
