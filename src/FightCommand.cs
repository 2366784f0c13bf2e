/*
 * Drives one character's fight against an actor or a position, one frame at a time. Assigned sets
 * the character's target, shows its health bar and starts the cooldowns, and Unassigned clears
 * them again. Each Tick first cancels or completes the command, or drops targets that no longer
 * qualify, and syncs defend mode with an enlisted character's tactic. It then measures the offset
 * to the target and chooses ranged or melee ranges, scaled by creature size. When the running body
 * and upper verbs allow a new decision, it starts an attack, a strafing CombatPositioningVerb, an
 * IdleVerb or a GotoVerb. The attackCooldown and strafeCooldown timestamps pace these choices from
 * tick to tick.
 */
using UnityEngine;
using System;

public class FightCommand : Command
{
	public FightTarget target { get; protected set; }

	/// <summary>
	/// An actor target is also copied onto the executor's character target, so the character's own
	/// target stays in step; position targets, or a command with no executor yet, leave it
	/// untouched.
	/// </summary>
	public void SetTarget(FightTarget target) {
		this.target = target;
		if (target.type == FightTargetType.Actor && executor != null) {
			executor.character.target = target.actor;
		}
	}

	/// <summary>
	/// Only derived types set these three flags. Each of them makes CanRetarget return false, and
	/// the training flags make Tick block, rather than complete, when the target becomes invalid.
	/// </summary>
	public bool hunting { get; protected set; }
	public bool trainMelee { get; protected set; }
	public bool trainRanged { get; protected set; }
	public TimeStamp defendAt { get; private set; }
	public bool defend { get; private set; }
	public Vector3 defendPos { get; private set; }

	/// <summary>
	/// In defend mode, distances to defendPos replace distances to the target when Tick chooses
	/// between going back and strafing. A goto starts once the character is beyond 1.25 ×
	/// defendRange, which is 1.875 units with the default range of 1.5.
	/// </summary>
	public void Defend(Vector3 defendPos, float defendRange) {
		defendAt = Manager<TimeManager>.Instance.seconds;
		defend = true;
		this.defendPos = defendPos;
		this.defendRange = defendRange;
	}

	public float defendRange { get; private set; } = 1.5f;
	public Vector3 fromPos { get; private set; } = Vector3.negativeInfinity;

	public void SetFromPos (Vector3 fromPos) {
		this.fromPos = fromPos;
	}

	public bool useRanged { get; private set; }

	public void SetUseRanged (bool useRanged) {
		this.useRanged = useRanged;
	}

	/// <summary>
	/// Derived commands can clear these to keep fighting a target the character is not allowed to
	/// fight, or one that has already died.
	/// </summary>
	protected bool cancelWhenNotAllowedToFight = true;
	protected bool completeWhenTargetDead = true;
	/// <summary>
	/// When this is false, a downed character target keeps the fight going, and ToString reports an
	/// execution.
	/// </summary>
	public bool completeWhenTargetDowned { get; protected set; } = true;

	public void SetCompleteWhenTargetDowned (bool completeWhenTargetDowned) {
		this.completeWhenTargetDowned = completeWhenTargetDowned;
	}

	public FightCommand(Actor owner, bool useRanged = false) : base(owner) {
		this.useRanged = useRanged;
	}

	public FightCommand(Actor owner, FightTarget target, bool useRanged = false) : base(owner) {
		this.target = target;
		this.useRanged = useRanged;
	}

	public FightCommand(OctSaveInitializer initializer) : base(initializer) { }

	/// <summary>
	/// Feeds the skill rolls in the ranged cooldown formula and the skill passed to goto verbs.
	/// </summary>
	public override string RelevantSkill () {
		if (useRanged) {
			return "Ranged";
		}
		return "Melee";
	}
	
	/// <summary>
	/// Only defend mode reports a future path target, namely the point the character returns to.
	/// </summary>
	public override void VisitFuturePathTargets (CommandCharacterFacet forExecutor, Action<Vector3> visitor) {
		if (defend) {
			visitor(defendPos);
		}
	}
	
	/// <summary>
	/// The checks run in priority order, so an execution overrides training, and training overrides
	/// a named target.
	/// </summary>
	public override string ToString () {
		if (!completeWhenTargetDowned) {
			if (target.actor is Character && ((Character)target.actor).downed) {
				return "Executing " + ((Character)target.actor).GetName();
			}
		}

		if (trainMelee) {
			return "Training Melee";
		}
		if (trainRanged) {
			return "Training Ranged";
		}
		if (target.actor != null) {
			return "Attacking " + target.actor.GetName();
		}
		if (target.type != FightTargetType.None) {
			return "Attacking";
		}
		if (executor.character.tactic == "Defend") {
			return "Holding";
		}
		return "Looking for Targets";
	}

	/// <summary>
	/// The strafe cooldown is set to now, so the first repositioning can happen at once. The first
	/// attack waits 0.1 s plus half of a DistributedRandom(0, 1) draw; a draw of 0.4 gives now +
	/// 0.3 s.
	/// </summary>
	protected override bool Assigned (OctScriptContext castingContext) {
		if (!base.Assigned(castingContext)) {
			return false;
		}

		var character = executor.character;

		// The health bar stays hidden in the intro and during training fights.
		if (!ManagerBehavior.Instance.isIntro && !trainMelee && !trainRanged) {
			character.ShowHealthBar();
		}

		strafeCooldown = Manager<TimeManager>.Instance.seconds;
		attackCooldown = Manager<TimeManager>.Instance.seconds + 0.1f + 0.5f * OctoberMath.DistributedRandom(0.0f, 1.0f);
		
		// Observed is called only on character targets, and only when the fighter belongs to the
		// player's faction.
		if (target.actor is Character && Manager<FactionManager>.Instance.IsPlayerFaction(character.faction)) {
			((Character)target.actor).Observed();
		}

		character.target = target.actor;
		
		return true;
	}

	/// <summary>
	/// Undoes the strafe movement, target and health bar that Assigned and Tick set, before the
	/// base teardown runs.
	/// </summary>
	protected override void Unassigned (CommandCharacterFacet fromExecutor) {
		var character = fromExecutor.character;
		character.SetStrafeMovement(false);
		character.target = null;
		character.HideHealthBar();
		base.Unassigned(fromExecutor);
	}

	/// <summary>
	/// Only code 100 gets text here; 101 and any other code fall through to the base reasons.
	/// </summary>
	public const int FIGHT_COMMAND_BLOCKED_NEED_ARROWS = 100;
	public const int FIGHT_COMMAND_BLOCKED_CUSTOM_SOFT = 101;

	public override string GetBlockedReason(int code) {
		if (code == FIGHT_COMMAND_BLOCKED_NEED_ARROWS) {
			return "Need Ammo";
		}
		return base.GetBlockedReason(code);
	}

	/// <summary>
	/// A ranged verb whose timeToFire is zero is left running when the command is unassigned, and a
	/// melee verb is cancelled only if it can chain. Any other verb is always cancelled.
	/// </summary>
	public override bool CancelVerbOnUnassign(Verb verb) {
		var upperVerb = verb as RangedAttackUpperVerb;
		if (upperVerb != null) {
			return !upperVerb.timeToFire.IsZero();
		}
		var rangedVerb = verb as RangedAttackVerb;
		if (rangedVerb != null) {
			return !rangedVerb.timeToFire.IsZero();
		}
		var meleeVerb = verb as MeleeAttackVerb;
		if (meleeVerb != null) {
			return meleeVerb.canChain;
		}
		return true;
	}

	TimeStamp strafeCooldown;
	TimeStamp attackCooldown;
	/// <summary>
	/// Picks the attack list for the next melee swing: false uses rightAttacks and true uses
	/// leftAttacks. It flips after each successful swing.
	/// </summary>
	bool left = false;

	public override void Tick (float dt) {
		base.Tick(dt);
		
		var character = executor.character;

		// While an ability is being cast, weapons are stowed and nothing else is decided this
		// tick.
		if (executor.character.bodyVerbs.verb is CastAbilityVerb) {
			character.inventory.StowAll();
			return;
		}

		var targetCharacter = target.actor as Character;
		if (targetCharacter != null && cancelWhenNotAllowedToFight && !character.AllowedToFight(targetCharacter)) {
			Cancel();
			return;
		}

		// A target that is the executor itself ends the fight at once.
		if (target.actor == executor.actor) {
			Complete();
			return;
		}
		
		// breaches clear all of their blockers as they're opened, so we wouldn't be able to get here.
		// all other uses of breaches in fight command are for prop actors and breach hackers.
		// once a breach is open we should move on instead of standing next to it forever.
		var breach = target.actor as BreachActor;
		if (breach != null && breach.open) {
			Complete();
			return;
		}

		// An "Ignored" status drops the target to None. Later steps then either retarget or end
		// the command.
		if (targetCharacter != null && targetCharacter.statusEffects.GetEffect("Ignored") != null) {
			target = FightTarget.None;
			targetCharacter = null;
		}

		// A prop target is dropped when it is destroyed or not yet started. A door without a
		// barricade is dropped too, unless the fighter is a monster.
		var targetPropActor = target.actor as PropActor;
		if (targetPropActor != null) {
			if (targetPropActor.destroyed) {
				target = FightTarget.None;
				targetPropActor = null;
			} else if (!targetPropActor.buildStarted) {
				// e.g. menace assigning us to stand next to construction site
				target = FightTarget.None;
				targetPropActor = null;
			} else {
				var doorPropActor = targetPropActor as DoorPropActor;
				if (doorPropActor != null) {
					if (doorPropActor.barricade == null && executor.character.type.genus != CharacterType.Genus.Monster) {
						target = FightTarget.None;
						targetPropActor = null;
					}
				}
			}
		}

		// An enlisted character follows its tactic. Switching to "Defend" anchors defendPos at the
		// current position, but only if retargeting is allowed, and any other tactic turns defend
		// off.
		if (character.enlisted) {
			if (executor.character.tactic == "Defend") {
				if (!defend) {
					if (CanRetarget()) {
						defend = true;
						defendPos = executor.character.pos;
					}
				}
			} else {
				if (defend) {
					defend = false;
				}
			}
		}

		// This branch covers a fixed target: retargeting is off, or the character is neither
		// defending nor enlisted, or a queue is present. Here an invalid target ends the command,
		// by blocking for training and completing otherwise. A dead target with
		// completeWhenTargetDead cleared returns without acting.
		if (!CanRetarget() || (!defend && !executor.character.enlisted) || executor.queue != null) {
			if (!target.IsValid()) {
				if (trainMelee || trainRanged) {
					Blocked();
					return;
				} else {
					Complete();
					return;
				}
			}

			if (targetCharacter != null) {
				if (completeWhenTargetDead && targetCharacter.dead) {
					Complete();
					return;
				}

				if (completeWhenTargetDowned && targetCharacter.downed) {
					Complete();
					return;
				}

				if (targetCharacter.dead) {
					return;
				}
			}
		}

		if (!target.IsValid() && executor.character.instincts.instinct is EmoteInstinct) {
			// no action needed while emoting. the emote instinct will end it for us!
			return;
		}

		// diff is the DiffIgnoreFloorHeight offset between the target and the executor, taken as
		// target first. It stays zero when there is no valid target type.
		var diff = Vector3.zero;
		if (targetCharacter != null) {
			diff = OctoberMath.DiffIgnoreFloorHeight(target.actor.pos, executor.actor.pos);
		} else if (target.type == FightTargetType.Actor) {
			Vector3 tp;
			// When the target supplies a pathing position for this executor, that position is
			// chased instead of the actor's own position.
			if (target.actor.GetPathingTargetPos(executor.actor, executor.actor.pos, out tp)) {
				// position is locked to approach direction, which means we are approaching this target for some reason
				// ignoring their position. normal chase behavior.
				diff = OctoberMath.DiffIgnoreFloorHeight(tp, executor.actor.pos);
			} else {
				diff = OctoberMath.DiffIgnoreFloorHeight(target.actor.pos, executor.actor.pos);
			}
		} else if (target.type == FightTargetType.Position) {
			// we want to get within range of this location so move on top of it
			diff = OctoberMath.DiffIgnoreFloorHeight(target.pos, executor.actor.pos);
		}

		// Each side larger than scale 1 adds the midpoint between 1 and its scale. For example, a
		// scale-2 fighter against a scale-3 target gives 1.5 × 2 = 3.
		float scaleFactor = 1f;
		if (character.type.scale > 1.0f) {
			scaleFactor *= Mathf.Lerp(1.0f, character.type.scale, 0.5f);
		}
		if (targetCharacter != null && targetCharacter.type.scale > 1.0f) {
			scaleFactor *= Mathf.Lerp(1.0f, targetCharacter.type.scale, 0.5f);
		}

		CharacterRangedAttackType attackType = null;
		// Hunting a downed target drops back to melee. A valid ranged target within scaleFactor +
		// 0.5 (1.5 for normal sizes) is too close: the character either melees, when it can and
		// the target is an approachable actor, or starts a FleeCommand child and returns.
		if (useRanged) {
			attackType = executor.character.GetRangedAttackType(false);
			if (attackType != null) {
				if (target.IsValid()) {
					if (hunting) {
						var huntTarget = target.actor as Character;
						if (huntTarget != null && huntTarget.downed) {
							attackType = null;
						}
					}

					if (attackType != null && diff.magnitude <= scaleFactor + 0.5f) {
						var shouldMelee = character.CanMelee(false);
						if (hunting) {
							shouldMelee = false;
						} else if (target.type == FightTargetType.Position) {
							shouldMelee = false;
						} else if (target.type == FightTargetType.Actor) {
							Vector3 pt;
							if (!target.actor.GetPathingTargetPos(executor.actor, character.pos, out pt)) {
								shouldMelee = false;
							}
						}

						if (shouldMelee) {
							attackType = null;
						} else {
							if (targetCharacter != null) {
								AttemptExecuteChild(new FleeCommand(executor.actor, targetCharacter));
							} else {
								AttemptExecuteChild(new FleeCommand(executor.actor, target.pos));
							}
							return;
						}
					}
				}
			} else if (target.type == FightTargetType.Position) {
				Blocked(FIGHT_COMMAND_BLOCKED_NEED_ARROWS);
				return;
			}
		}

		// Melee uses range 1 and strafe range 5. Ranged uses 15 and 20 and draws the secondary
		// weapon for secondary attack types. Characters smaller than scale 1 shrink the melee
		// range, so scale 0.5 gives 0.5.
		var meleeRange = 1.0f;
		var strafeRange = 5.0f;

		if (attackType != null) {
			meleeRange = 15.0f;
			strafeRange = 20.0f;
			if (attackType is SecondaryWeaponCharacterRangedAttackType) {
				character.inventory.Draw("Secondary");
			}
		} else {
			if (character.inventory != null) {
				character.inventory.Draw("Primary");
			}
			if (character.type.scale < 1.0f) {
				meleeRange *= character.type.scale;
			}
		}

		var canDecide = true;

		// Decisions wait while a ReactVerb plays. Otherwise finished verbs are cleared first, and
		// a still-running verb may keep canDecide false.
		if (executor.character.bodyVerbs.verb is ReactVerb) {
			canDecide = false;
		} else {
			if (bodyVerb != null) {
				// A completed or interrupted body verb resets left, so the next swing starts from
				// rightAttacks.
				if (bodyVerb.complete) {
					left = false;
					bodyVerb = null;
				} else if (bodyVerb.interrupted) {
					left = false;
					bodyVerb = null;
				} else if (bodyVerb.failed) {
					// A failed goto while defending as an enlisted character re-anchors defendPos
					// where the character stands and carries on. Any other failed goto blocks the
					// command as path failed, and other failed verbs are simply cleared.
					var gotoVerb = bodyVerb as GotoVerb;
					if (gotoVerb != null) {
						if (executor.character.enlisted && defend) {
							defendPos = executor.character.pos;
							bodyVerb = null;
						}

						if (bodyVerb != null) {
							Blocked(COMMAND_BLOCKED_PATH_FAILED);
							return;
						}
					}
					bodyVerb = null;
				} else {
					// A running melee swing can only be followed by a new decision when the
					// character type chains attacks, the verb allows chaining and attackCooldown
					// has passed.
					var meleeVerb = bodyVerb as MeleeAttackVerb;
					if (meleeVerb != null) {
						if (!character.type.canChainAttacks) {
							canDecide = false;
						} else if (!meleeVerb.canChain) {
							canDecide = false;
						} else if (Manager<TimeManager>.Instance.seconds < attackCooldown) {
							canDecide = false;
						}
					} else if (bodyVerb is RangedAttackVerb) {
						canDecide = false;
					} else if (bodyVerb is GotoVerb) {
						// A goto keeps running, without new decisions, while the target is still
						// beyond strafe range.
						if (diff.magnitude > strafeRange) {
							canDecide = false;
						}
					} else if (!(bodyVerb is IdleVerb)) {
						// other verbs need to be completed
						canDecide = false;
					}
				}
			}

			if (upperVerb != null) {
				if (upperVerb.complete) {
					upperVerb = null;

					// when we fire at a position, attack once then end.
					// the goal is to get at that position, not to deplete our ammo in one shot.
					if (target.type == FightTargetType.Position) {
						Complete();
						return;
					}
				} else if (upperVerb.interrupted) {
					upperVerb = null;
				} else if (upperVerb.failed) {
					upperVerb = null;
				} else {
					canDecide = false;
				}
			}
		}

		if (canDecide) {
			if (targetCharacter != null) {
				// A target that is off the map, dead or ignored ends this tick. A fixed-target
				// command completes only once its body verb has cleared.
				if (target.actor.offMap || targetCharacter.dead || targetCharacter.statusEffects.GetEffect("Ignored") != null) {
					if (!CanRetarget() || (!defend && !character.enlisted)) {
						if (bodyVerb == null) {
							Complete();
						}
					}
					return;
				}
			}

			var distance = diff.magnitude;

			bool gotoAction = false;
			bool shouldStrafe = true;

			// In defend mode, the distance from defendPos decides going back and strafing.
			// Otherwise the distance to the target does, and strafing is turned off for fleeing,
			// downed or resting targets. A sleeping target is still strafed while hunting.
			if (defend) {
				var dist = OctoberMath.DiffIgnoreFloorHeight(defendPos, executor.actor.pos).magnitude;
				gotoAction = dist > defendRange * 1.25f;
				shouldStrafe = dist <= strafeRange;
			} else {
				gotoAction = distance > strafeRange;
				if (distance > strafeRange) {
					shouldStrafe = false;
				} else if (targetCharacter != null) {
					if (character.TargetIsFleeing(targetCharacter)) {
						shouldStrafe = false;
					} else if (targetCharacter.downed) {
						shouldStrafe = false;
					} else if (targetCharacter.resting && !hunting) {
						// sleeper gets away
						shouldStrafe = false;
					}
				} else if (distance > meleeRange) {
					shouldStrafe = false;
				}
			}

			// An ongoing upper ranged attack always strafes, so the character can fire while
			// moving.
			if (upperVerb as RangedAttackUpperVerb != null) {
				shouldStrafe = true;
			}

			character.SetStrafeMovement(shouldStrafe);
			
			if (!gotoAction) {
				var tryExecuteBodyAttack = false;
				// A melee body attack also needs diff.y of at least -0.5, while ranged attacks
				// ignore height.
				if (distance <= meleeRange) {
					if (useRanged) {
						tryExecuteBodyAttack = true;
					} else {
						if (diff.y >= -0.5f) {
							tryExecuteBodyAttack = true;
						}
					}
				}

				if (target.IsValid()) {
					var success = false;
					if (tryExecuteBodyAttack) {
						// No body attack is started while standing on a breach tile.
						var breachAtTile = Manager<BreachManager>.Instance.BreachAt(character.tilePos);
						if (breachAtTile != null) {
							tryExecuteBodyAttack = false;
						}
					}

					// A ranged attack needs line of sight, which monsters skip, and melee needs
					// the target to be approachable.
					if (attackType != null) {
						if (executor.character.type.genus == CharacterType.Genus.Monster) {
							// monsters always have linesOfSight
							success = true;
						} else {
							switch (target.type) {
								case FightTargetType.Actor:
									success = executor.character.perception.GetLineOfSight(target.actor, attackType, attackType.GetProjectileType(executor.character));
									break;
								case FightTargetType.Position:
									success = executor.character.perception.GetLineOfSight(target.pos, attackType, attackType.GetProjectileType(executor.character));
									break;
							}
						}
					} else {
						switch (target.type) {
							case FightTargetType.Actor:
								success = executor.character.perception.IsApproachable(target.actor);
								break;
							case FightTargetType.Position:
								success = executor.character.perception.IsApproachable(target.pos);
								break;
						}
					}

					// Without sight or approach, an actor target forces a goto, unless the
					// character is defending. Position targets and defenders stay put.
					if (!success) {
						// force re-aquisition of new target, or move closer (force the goto branch)
						if (!defend) {
							if (target.type != FightTargetType.Position) {
								gotoAction = true;
							}
						}
					} else {
						if (tryExecuteBodyAttack) {
							var cooled = Manager<TimeManager>.Instance.seconds > attackCooldown;
							// Melee may ignore the cooldown when the target is fleeing, is running
							// an upper ranged attack, or is a climbing rope.
							var shouldAttackIntoTrouble = false;
							if (attackType == null) {
								if (targetCharacter != null) {
									shouldAttackIntoTrouble = character.TargetIsFleeing(targetCharacter);
									shouldAttackIntoTrouble |= targetCharacter.bodyVerbs.verb as RangedAttackUpperVerb != null;
								} else if (target.actor as ClimbingRopeProjectileActor != null) {
									shouldAttackIntoTrouble = true;
								}
							}

							if (cooled || shouldAttackIntoTrouble) {
								if (attackType != null) {
									// A humanoid shooting a downed character uses the upper-body
									// verb. The upper verb fires only when the dot product of
									// forward with the unnormalised diff is above 0.5, so this
									// test scales with distance: facing straight at a target 0.4
									// away gives 0.4 and no shot.
									bool fullbody = true;
									if (executor.character.type.genus == CharacterType.Genus.Humanoid && targetCharacter != null) {
										fullbody = !targetCharacter.downed;
									}

									if (fullbody && attackType.fullbody) {
										if (target.type == FightTargetType.Actor) {
											AttemptTransitionToVerb(new RangedAttackVerb(target.actor, attackType, executor.character.type.genus == CharacterType.Genus.Humanoid ? RangedAttackSafety.ThrowSafe : RangedAttackSafety.Raw));
										} else {
											AttemptTransitionToVerb(new RangedAttackVerb(target.pos, attackType, executor.character.type.genus == CharacterType.Genus.Humanoid ? RangedAttackSafety.ThrowSafe : RangedAttackSafety.Raw));
										}
										// The cooldown is attackRate × attackRateMultiplier ÷ (0.5
										// + skill roll). For example, rate 2, multiplier 1 and a
										// roll of 0.5 give 2 s.
										attackCooldown = Manager<TimeManager>.Instance.seconds + (character.type.attackRate * attackType.attackRateMultiplier) / (0.5f + character.DistributedRoll(RelevantSkill(), 1f, 1f));
									} else if (Vector3.Dot(character.rot.forward, diff) > 0.5f) {
										if (target.type == FightTargetType.Actor) {
											AttemptTransitionToVerb(new RangedAttackUpperVerb(target.actor, attackType, trainRanged ? RangedAttackSafety.Training : RangedAttackSafety.ThrowSafe));
										} else {
											AttemptTransitionToVerb(new RangedAttackUpperVerb(target.pos, attackType, trainRanged ? RangedAttackSafety.Training : RangedAttackSafety.ThrowSafe));
										}
										attackCooldown = Manager<TimeManager>.Instance.seconds + (character.type.attackRate * attackType.attackRateMultiplier) / (0.5f + character.DistributedRoll(RelevantSkill(), 1f, 1f));
									}
								} else {
									string attackActivity = null;
									if (left) {
										attackActivity = character.type.leftAttacks[UnityEngine.Random.Range(0, character.type.leftAttacks.Count)];
									} else {
										attackActivity = character.type.rightAttacks[UnityEngine.Random.Range(0, character.type.rightAttacks.Count)];
									}

									if (target.type == FightTargetType.Actor) {
										// left flips only when the verb transition succeeds, so a
										// rejected swing retries the same side.
										if (AttemptTransitionToVerb(new MeleeAttackVerb(target.actor, attackActivity, trainMelee))) {
											left = !left;
										}
									} else if (target.type == FightTargetType.Position) {
										if (AttemptTransitionToVerb(new MeleeAttackVerb(target.pos - character.pos, attackActivity))) {
											left = !left;
										}
									}

									if (character.type.canChainAttacks) {
										// For chaining types, a successful melee roll allows a
										// follow-up swing after 0.5 s. Otherwise the usual
										// rate-based cooldown applies.
										if (character.SuccessRoll("Melee", 0.75f / 2.0f, 0.75f)) {
											attackCooldown = Manager<TimeManager>.Instance.seconds + 0.5f;
										} else {
											attackCooldown = Manager<TimeManager>.Instance.seconds + character.type.attackRate / (0.5f + character.DistributedRoll("Melee", 1f, 1f));
										}
									} else {
										attackCooldown = Manager<TimeManager>.Instance.seconds + character.type.attackRate / (0.5f + character.DistributedRoll("Melee", 1f, 1f));
									}
									// Returning here skips positioning and goto for this tick.
									return;
								}
							} else {
								// Still cooling down: close in with a goto unless the character is
								// strafing.
								gotoAction = !character.strafeMovement;
							}
						} else {
							// not in melee range, not performing an attack.
							gotoAction = !character.strafeMovement;
						}
					} // postitioning allowed
				} // target valid
				
				// Repositioning only happens when no attack verb is running and no goto is wanted.
				if (!(bodyVerb is MeleeAttackVerb) && !(bodyVerb is RangedAttackVerb)) {
					if (!gotoAction) {
						if (Manager<TimeManager>.Instance.seconds > strafeCooldown) {
							CombatPositioningVerb positionVerb = null;
							if (defend) {
								// Positioning is anchored to defendPos and defendRange when
								// defending. A position target is anchored to target.from within
								// 1.5 instead.
								positionVerb = new CombatPositioningVerb(target, attackType == null, UnityEngine.Random.Range(0.25f, 0.5f), defendPos, defendRange);
							} else {
								switch (target.type) {
									case FightTargetType.Actor:
										positionVerb = new CombatPositioningVerb(target, attackType == null, UnityEngine.Random.Range(0.25f, 0.5f));
										break;
									case FightTargetType.Position:
										positionVerb = new CombatPositioningVerb(target, attackType == null, UnityEngine.Random.Range(0.25f, 0.5f), target.from, 1.5f);
										break;
									case FightTargetType.None:
										positionVerb = new CombatPositioningVerb(target, attackType == null, UnityEngine.Random.Range(0.25f, 0.5f));
										break;
								}
							}
							if (AttemptTransitionToVerb(positionVerb)) {
								// Once an attack was tried, or the new direction is less than 0.9
								// aligned with diff, the next reposition waits 0.5 to 1.5 s. A
								// move straight along the line to the target leaves the cooldown
								// at now.
								var frac = Mathf.Abs(Vector3.Dot(positionVerb.dir, diff.normalized));
								strafeCooldown = tryExecuteBodyAttack || frac < 0.9f ? Manager<TimeManager>.Instance.seconds + 0.5f + UnityEngine.Random.value : Manager<TimeManager>.Instance.seconds;
							}
						} else {
							// waiting for timeout on healthy opponent, or struggling to find approach.
							AttemptTransitionToVerb(new IdleVerb());
						}
					}
				} // !atack
			} // resume center

			// A goto starts only when no goto or attack verb is running. Defenders head back to
			// defendPos, and everyone else heads to the target actor, using target.from.
			if (gotoAction && !(bodyVerb is GotoVerb) && !(bodyVerb is MeleeAttackVerb) && !(bodyVerb is RangedAttackVerb)) {
				if (defend) {
					AttemptTransitionToVerb(new GotoVerb((IPathingTarget)null, defendPos, true, RelevantSkill()));
				} else {
					AttemptTransitionToVerb(new GotoVerb(target.actor, target.from, true, RelevantSkill()));
				}
			}
		} // canDecide
	}

	// keeps the fight command from inviting targets from general area. use to respond to something specific
	public bool CanRetarget (bool isMicro = false) {
		// Returns true only for a top-level command with a non-position target, that is neither
		// training nor hunting, and whose executor is not micro-controlled unless isMicro is
		// passed.
		if (parent != null) {
			// in sub commands we're fine - trust the pcf, unless we're childing a fight target
			// command for some other targeting. this would break killing people at a location.
			return false;
		}
		
		if (target.type == FightTargetType.Position) {
			// hack to make soldiers not find different targets when there are multiple at a catapult site
			// causes wandering otherwise.
			return false;
		}

		if (trainMelee) {
			return false;
		}

		if (trainRanged) {
			return false;
		}

		if (hunting) {
			return false;
		}

		if (executor.micro && !isMicro) {
			return false;
		}

		return true;
	}
}
