/*
 * Keeps one character's view of one other character: when and where it was last seen, a snapshot
 * of its faction, and an aggro total built from reason-keyed modifiers that can expire. DeltaAggro
 * merges a change into the modifier with the same reason or creates a new one, while AddModifier
 * and RemoveModifier keep the running total in step with the list. TickAggro drops expired
 * modifiers and clears everything when the target is dead. GetAggro adds genus, rabies and battle
 * threat and a distance bonus to that total, and EvaluateTarget turns it into a melee or ranged
 * attack score.
 */
using System.Collections.Generic;
using UnityEngine;

public class CharacterPerception {
	
	/// <summary>
	/// Modifiers searched by reason in DeltaAggro, so repeated calls with one reason adjust a
	/// single entry instead of stacking.
	/// </summary>
	private List<CharacterAggroModifier> modifiers = new List<CharacterAggroModifier>();
	/// <summary>
	/// Running sum of the modifier deltas, adjusted on every add and removal rather than
	/// recomputed.
	/// </summary>
	private float aggro;

	public PerceptionCharacterFacet perception {
		get; private set;
	}

	public Faction faction {	
		get; private set;
	}

	/// <summary>
	/// A faction change discards all aggro, so no modifier survives into the new allegiance.
	/// </summary>
	public void UpdateFaction() {
		this.faction = of.faction;
		DumpAggro();
	}

	public Character of {
		get; private set;
	}

	public Vector3 position {
		get; private set;
	}

	public TimeStamp lastSeen {
		get; private set;
	}

	public void Seen() {
		this.lastSeen = Manager<TimeManager>.Instance.seconds;
		this.position = this.of.pos;
	}

	/// <summary>
	/// Searches from the end for a modifier with this reason; only when none matches is a new
	/// modifier constructed.
	/// </summary>
	public void DeltaAggro(string reason, float delta, float timeout = 15f, float min = float.MinValue, float max = float.MaxValue) {
		for (int index = (int) modifiers.Count - 1; 0 <= index; --index) {
			if (modifiers[index].reason == reason) {
				CharacterAggroModifier modifier = modifiers[index];
				// The merged value is clamped, not the increment: an existing 20 plus 15 with max
				// 30 becomes 30, not 35.
				delta = Mathf.Clamp(modifier.delta + delta, min, max);
				// A merged total of exactly zero removes the modifier instead of keeping an entry
				// that adds nothing.
				if (delta == 0f) {
					modifier.Destroy();
				} else if (delta != 0f) {
					modifier.UpdateDelta(delta);
					modifier.SetTimeout(timeout);
				}
				return;
			}
		}
		new CharacterAggroModifier(this, reason, delta, timeout);
	}

	public void AddModifier(CharacterAggroModifier modifier) {
		modifiers.Add(modifier);
		aggro += modifier.delta;
	}

	public void RemoveModifier(CharacterAggroModifier modifier) {
		modifiers.Remove(modifier);
		aggro -= modifier.delta;
	}

	public CharacterPerception(
		PerceptionCharacterFacet perception,
		Character character
	) {

		this.perception = perception;
		this.of = character;

		this.faction = character.faction;
		// Starting lastSeen at now gives a perception created only for aggro the same 15 second
		// grace before the facet forgets it.
		this.lastSeen = Manager<TimeManager>.Instance.seconds;
		this.position = character.pos;
	}

	public CharacterPerception(
		OctSaveInitializer initializer
	) {
	}

	/// <summary>
	/// Returns the current aggro total, which the facet's Tick compares with zero to decide whether
	/// to forget the target.
	/// </summary>
	public float TickAggro(float dt) {
		if (of.dead) {
			DumpAggro();
		} else {
			for (int index = (int) modifiers.Count - 1; 0 <= index; --index) {
				// A zero timeout means the modifier never expires; one with timeout 120 is dropped
				// on the first tick at or after 120 seconds.
				if (!modifiers[index].timeout.IsZero() && modifiers[index].timeout <= Manager<TimeManager>.Instance.seconds) {
					aggro -= modifiers[index].delta;
					modifiers.RemoveAt(index);
				}
			}
		}
		// Repeated float subtraction can leave a small remainder, so an empty list forces the
		// total to exactly zero for the facet's equality test.
		if (modifiers.Count == 0) {
			this.aggro = 0f;
		}
		return aggro;
	}

	public void DumpAggro() {
		// Walks backwards so RemoveAt does not shift entries that have not been visited yet.
		for (int index = (int) modifiers.Count - 1; 0 <= index; --index) {
			aggro -= modifiers[index].delta;
			modifiers.RemoveAt(index);
		}
	}

	/// <summary>
	/// Threat depends on genus, rabies, raid state and battle or war; a downed target keeps only
	/// its minimum threat; then accumulated aggro is added, plus up to 100 for closeness, and 1%
	/// more if this is the current target.
	/// </summary>
	public float GetAggro(bool includeThreat = true, bool includeDistance = true) {
		var threat = 0f;
		var minimumThreat = 0f;
		if (this.perception.character == null) {
			return 0f;
		}
		// A target that is attached to something is never treated as a threat.
		if (this.of.attachedTo != null) {
			return 0f;
		}
		if (includeThreat) {
			if (this.of.type.genus == CharacterType.Genus.Monster) {
				if (this.perception.character.faction != null) {
					threat += 100f;
				}
			} else if (this.perception.character.type.genus == CharacterType.Genus.Monster) {
				if (this.faction != null) {
					var leaving = false;
					if (of.pawn is Pawn pawn) {
						Party party = pawn.party;
						if (party != null && party.leaving) {
							leaving = true;
						}
					} else if (of.nonPawnParty != null && of.nonPawnParty.leaving) {
						leaving = true;
					}
					if (!leaving) {
						if (of.type.genus == CharacterType.Genus.Humanoid) {
							threat += 100f;
							minimumThreat += 30f;
						} else {
							threat += 75f;
							minimumThreat += 25f;
						}
					}
				}
			} else if (this.perception.character.rabid) {
				if (this.of.faction != null) {
					var leaving = false;
					Party party = of.faction.party;
					if (party != null && party.leaving) {
						leaving = true;
					}
					if (!leaving) {
						threat += 100f;
						minimumThreat += 25f;
					}
				}
			} else if (of.rabid) {
				threat += 100f;
				minimumThreat += 25f;
			} else {
				// Members of a party whose raid is returning home give no battle or war threat.
				var canThreat = true;
				if (of.pawn != null && of.pawn.party != null) {
					if (of.pawn.party.quest is RaidQuest raidQuest && raidQuest.state == RaidQuest.State.Returning) {
						canThreat = false;
					}
				}
				if (canThreat) {
					if (this.perception.character.IsInBattleWith(this.of)) {
						threat += 100f;
						if (this.perception.CanAutoFinish(this.of)) {
							minimumThreat += 25f;
						}
					} else if (this.perception.character.IsAtWarWith(this.of)) {
						var parentPawn = this.perception.character.pawn;
						var childPawn = this.of.pawn;
						var ignoreThreat = false;
						if (parentPawn.party != null && parentPawn.party.comeInPeace) {
							ignoreThreat = true;
						}
						if (childPawn.party != null && childPawn.party.comeInPeace) {
							ignoreThreat = true;
						}
						if (!ignoreThreat) {
							threat += 100f;
							if (this.perception.CanAutoFinish(this.of)) {
								minimumThreat += 25f;
							}
						}
					}
				}
			}
		}
		// A downed humanoid facing a monster keeps its floor of 30 instead of 100; with no floor,
		// a downed target scores zero, even if it has aggro.
		if (this.of.downed) {
			if (0 < minimumThreat) {
				threat = minimumThreat;
			} else {
				return 0f;
			}
		}
		threat += this.aggro;
		if (0 < threat) {
			if (includeDistance) {
				var distance = this.of.pos - this.perception.character.pos;
				// Linear falloff over 10 units: 4 units away adds 60, 10 or more adds nothing.
				var distanceThreat = (1f - Mathf.Min(distance.magnitude / 10f, 1f)) * 100f;
				threat += distanceThreat;
			}
		}
		if (this.perception.character.target == this.of) {
			// The small boost breaks ties in favour of the current target, so equal scores do not
			// make the perceiver switch.
			threat *= 1.01f;
		}
		return threat;
	}

	/// <summary>
	/// Builds a melee score (potential) and a ranged score from GetAggro without distance, then
	/// returns one of them and sets ranged to match the choice.
	/// </summary>
	public float EvaluateTarget(CharacterRangedAttackType rangedAttack, out bool ranged) {
		bool threatenMonsters = true;
		// Non-rabid monsters ignore the genus threat of other monsters and react to them only by accumulated aggro.
		if (perception.character.type.genus == CharacterType.Genus.Monster && of.type.genus == CharacterType.Genus.Monster) {
			threatenMonsters = perception.character.rabid;
		}
		ranged = (rangedAttack != null);
		if (ranged && perception.character.type.genus == CharacterType.Genus.Humanoid) {
			if (of.downed) {
				ranged = false;
			} else if (of.beingExecuted) {
				ranged = false;
			}
		}
		float potential = GetAggro(threatenMonsters, false);
		// The cut-off matches MinThreatAggro; below it the target is not worth attacking.
		if (potential < 25f) {
			return 0f;
		}
		float rangedScore = 0f;
		if (ranged) {
			rangedScore = potential;
		}

		Vector3 distance = of.pos - perception.character.pos;
		// Distance is measured in units of 3 times the perceiver's scale: at scale 1 the bonus is
		// 10 at 0 units, 0 at 3, and bottoms out at -10 from 6 units on.
		potential += (1f - Mathf.Min(distance.magnitude / (3f * perception.character.type.scale), 2f)) * 10f;
		if (false == perception.IsApproachable(of)) {
			if (perception.character.type.genus == CharacterType.Genus.Humanoid) {
				potential -= 15f;
			} else if (perception.character.type.genus == CharacterType.Genus.Monster && 2f <= perception.character.type.scale) {
				potential -= 15f;
			}
		}

		if (perception.character.type.genus == CharacterType.Genus.Humanoid) {
			potential += perception.character.stats.GetStatValue("Melee") * 5f;
		}

		bool doubling = perception.character.commands.command is HuntCharacterCommand;
		if (ranged) {
			// Closer targets add up to 15: 7.5 units away adds 7.5.
			rangedScore += (1f - Mathf.Min(distance.magnitude / 15f, 1f)) * 15f;
			if (perception.character.type.genus == CharacterType.Genus.Humanoid) {
				rangedScore -= perception.GetBystanderRisk(of) * 10f;
				if (doubling) {
					rangedScore *= 10f;
				}
			}
			var projectileType = rangedAttack.GetProjectileType(perception.character);
			if (false == perception.GetLineOfSight(of, rangedAttack, projectileType)) {
				if (2f < perception.character.type.scale) {
					rangedScore -= 30f;
				} else {
					rangedScore -= 15f;
				}
			} else if (perception.character.type.genus == CharacterType.Genus.Humanoid && rangedAttack == Manager<CharacterManager>.Instance.secondaryWeaponRangedAttack) {
				rangedScore += perception.character.stats.GetStatValue("Ranged");
			}
			if (perception.character.type.genus == CharacterType.Genus.Humanoid && perception.character.type.scale < 2f) {
				// Height difference counts only for small humanoids: a target 2 units below adds
				// 10, one 2 above subtracts 10.
				rangedScore += Mathf.RoundToInt(distance.y) * -5f;
			}
			if (perception.character.TargetIsFleeing(of)) {
				rangedScore += 25f;
			}
		}
		if (perception.IsUnreachable(of)) {
			potential = 0f;
		} else if (perception.IsApproachable(of)) {
			if (distance.magnitude < perception.character.type.scale * 1.5f) {
				if (false == doubling) {
					// A reachable target within 1.5 times the scale gets a 1000 bonus that forces
					// melee, unless the perceiver is hunting.
					potential += 1000f;
					ranged = false;
					rangedScore = 0f;
				}
			} else if (perception.character.type.genus == CharacterType.Genus.Humanoid && perception.character.commands.command is FightCommand fightCommand && fightCommand.defend) {
				potential *= 0.25f;
			}
		}
		if (of.downed) {
			if (perception.character.type.genus == CharacterType.Genus.Humanoid) {
				ranged = false;
				rangedScore = 0f;
			} else if (ranged) {
				rangedScore *= 0.1f;
			}
			potential *= 0.1f;
		}

		// Melee wins only when strictly better than ranged; a perceiver with neither melee nor a
		// ranged attack scores zero.
		if (perception.character.meleeAllowed) {
			if (perception.character.rangedAllowed) {
				if (rangedScore < potential) {
					ranged = false;
					return potential;
				} else {
					return rangedScore;
				}
			} else {
				ranged = false;
				return potential;
			}
		} else if (ranged) {
			return rangedScore;
		}
		return 0f;
	}
}
