/*
 * Manages everything a character currently perceives: a saved list of CharacterPerception entries
 * with an unsaved dictionary index, and caches for bystander risk, line of sight, approachability
 * and unreachable targets. Each cache is created on first use and reset to null once it empties.
 * PerceiveCharacter and DeltaAggro create entries. Tick ages the aggro of each entry, forgets
 * targets that are gone or unseen and calm, and then expires cache entries. TookDamage turns hits
 * into "TookDamage" aggro toward the attacker and may put both sides in battle.
 */
using System.Collections.Generic;

public class PerceptionCharacterFacet : CharacterFacet, IOctSavePostLoad {

	public delegate void PerceivedVisitor(CharacterPerception perceived);

	/// <summary>
	/// Aggro a target needs in order to count as a threat; TookDamage adds this much when it
	/// suppresses and also uses it as its own threshold.
	/// </summary>
	public const float MinThreatAggro = 25f;

	private List<PerceptionBystanderRisk> bystanderRisks;

	private Dictionary<PerceptionLineOfSightTarget, PerceptionLineOfSight> lineOfSightCache;

	private Dictionary<PerceptionQueryTarget, PerceptionApproachable> approachability;

	private List<PerceptionUnreachable> unreachable;

	/// <summary>
	/// Entries whose character is null, destroyed or off the map are skipped here; the next Tick
	/// removes them.
	/// </summary>
	public void VisitPerceived(PerceptionCharacterFacet.PerceivedVisitor visitor) {
		foreach (CharacterPerception perceived in perceived) {
			if (perceived.of != null && false == perceived.of.destroyed && false == perceived.of.offMap) {
				visitor(perceived);
			}
		}
	}

	/// <summary>
	/// Linear search on actor identity; on a miss the risk is computed once, cached until its
	/// expiry, and returned.
	/// </summary>
	public float GetBystanderRisk(Actor actor) {
		if (bystanderRisks != null) {
			foreach (PerceptionBystanderRisk bystanderRisk in bystanderRisks) {
				if (bystanderRisk.actor == actor) {
					return bystanderRisk.risk;
				}
			}
		}
		PerceptionBystanderRisk value = new PerceptionBystanderRisk(this, actor);
		if (bystanderRisks == null) {
			bystanderRisks = new List<PerceptionBystanderRisk>();
		}
		bystanderRisks.Add(value);
		return value.risk;
	}

	/// <summary>
	/// Removes entries whose expiry time has been reached, then nulls the emptied list so the
	/// lookups' null checks also cover the empty case.
	/// </summary>
	private void DecayBystanderRisks() {
		if (bystanderRisks != null) {
			for (int index = bystanderRisks.Count - 1; 0 <= index; --index) {
				if (Manager<TimeManager>.Instance.seconds >= bystanderRisks[index].expires) {
					bystanderRisks.RemoveAt(index);
				}
			}
			if (bystanderRisks.Count == 0) {
				bystanderRisks = null;
			}
		}
	}

	public bool GetLineOfSight(PerceptionQueryTarget target, CharacterRangedAttackType rangedAttack = null, ProjectileType projectileType = null) {
		TilePos start = character.tilePos;
		TilePos end = target.Position();
		// The key includes the start and end tiles, so after either side moves a fresh result is
		// computed rather than a stale one reused.
		PerceptionLineOfSightTarget lineOfSightTarget = new PerceptionLineOfSightTarget(target, rangedAttack, projectileType, start, end);
		if (lineOfSightCache != null && lineOfSightCache.TryGetValue(lineOfSightTarget, out PerceptionLineOfSight existingLineOfSight)) {
			return existingLineOfSight.lineOfSight;
		}
		if (lineOfSightCache == null) {
			lineOfSightCache = new Dictionary<PerceptionLineOfSightTarget, PerceptionLineOfSight>();
		}
		PerceptionLineOfSight lineOfSight = new PerceptionLineOfSight(this, lineOfSightTarget);
		lineOfSightCache[lineOfSightTarget] = lineOfSight;
		return lineOfSight.lineOfSight;
	}

	private void DecayLineOfSights() {
		if (lineOfSightCache != null) {
			// Keys are collected first and removed afterwards, because a Dictionary cannot be
			// modified during its own foreach.
			losCleanup.Clear();
			foreach (KeyValuePair<PerceptionLineOfSightTarget, PerceptionLineOfSight> keyValue in lineOfSightCache) {
				if (Manager<TimeManager>.Instance.seconds >= keyValue.Value.expires) {
					losCleanup.Add(keyValue.Key);
				}
			}
			foreach (PerceptionLineOfSightTarget key in losCleanup) {
				lineOfSightCache.Remove(key);
			}
			if (lineOfSightCache.Count == 0) {
				lineOfSightCache = null;
			}
		}
	}

	public bool IsApproachable(PerceptionQueryTarget target) {
		if (approachability != null && approachability.TryGetValue(target, out PerceptionApproachable existingApproachable)) {
			return existingApproachable.approachable;
		}
		PerceptionApproachable approachable = new PerceptionApproachable(this, target);
		if (approachability == null) {
			approachability = new Dictionary<PerceptionQueryTarget, PerceptionApproachable>();
		}
		approachability[target] = approachable;
		return approachable.approachable;
	}

	/// <summary>
	/// Static scratch lists shared by all facets, cleared at the start of each decay pass and used
	/// only within it.
	/// </summary>
	private static List<PerceptionQueryTarget> cleanup = new List<PerceptionQueryTarget>();

	private static List<PerceptionLineOfSightTarget> losCleanup = new List<PerceptionLineOfSightTarget>();

	private void DecayApproachability() {
		if (approachability != null) {
			cleanup.Clear();
			foreach (KeyValuePair<PerceptionQueryTarget, PerceptionApproachable> keyValue in approachability) {
				if (Manager<TimeManager>.Instance.seconds >= keyValue.Value.expires) {
					cleanup.Add(keyValue.Key);
				}
			}
			foreach (PerceptionQueryTarget target in cleanup) {
				approachability.Remove(target);
			}
			if (approachability.Count == 0) {
				approachability = null;
			}
		}
	}

	/// <summary>
	/// Adds without a duplicate check; each mark expires on its own, and IsUnreachable stays true
	/// while any mark for the target remains.
	/// </summary>
	public void MarkUnreachable(IPathingTarget target) {
		if (unreachable == null) {
			unreachable = new List<PerceptionUnreachable>();
		}
		unreachable.Add(new PerceptionUnreachable(target));
	}

	public bool IsUnreachable(IPathingTarget target) {
		if (unreachable != null) {
			foreach (PerceptionUnreachable item in unreachable) {
				if (item.target == target) {
					return true;
				}
			}
		}
		return false;
	}

	private void DecayUnreachable() {
		if (unreachable != null) {
			for (int index = unreachable.Count - 1; 0 <= index; --index) {
				if (Manager<TimeManager>.Instance.seconds >= unreachable[index].expires) {
					unreachable.RemoveAt(index);
				}
			}
			if (unreachable.Count == 0) {
				unreachable = null;
			}
		}
	}

	public List<CharacterPerception> perceived {
		get; private set;
	} = new List<CharacterPerception>();

	/// <summary>
	/// Excluded from saving and rebuilt from the saved list in PostLoad, so both collections have
	/// to be changed together.
	/// </summary>
	[OctSaveIgnoreField]
	private Dictionary<Character, CharacterPerception> perceivedIndex = new Dictionary<Character, CharacterPerception>();

	public PerceptionCharacterFacet(
		OctSaveInitializer initializer
	) : base(initializer) {
	}

	public PerceptionCharacterFacet(
		Character character
	) : base(character) {
	}

	public void PostLoad() {
		foreach (CharacterPerception perceived in perceived) {
			// Restores the lookup that GetPerception, DumpAggro and DeltaAggro depend on; a
			// repeated character overwrites the earlier entry.
			perceivedIndex[perceived.of] = perceived;
		}
	}

	/// <summary>
	/// Non-humanoids may always finish off a downed target; humanoids may only when their party's
	/// raid action is a diplomatic one that is conquering.
	/// </summary>
	public bool CanAutoFinish(Character target) {
		if (character.type.genus != CharacterType.Genus.Humanoid) {
			return true;
		}
		if (character.pawn is Pawn pawn) {
			if (pawn.party is Party party) {
				if (party.quest is RaidQuest raidQuest) {
					if (raidQuest.action is RaidDiplomaticAction diplomaticAction) {
						return diplomaticAction.conquering;
					}
				}
			}
		}
		return false;
	}

	public CharacterPerception GetPerception(Character target) {
		if (perceivedIndex.TryGetValue(target, out CharacterPerception perception)) {
			return perception;
		}
		return null;
	}

	public float GetAggro(Character target, bool includeThreat = true, bool includeDistance = true) {
		if (target != null) {
			if (GetPerception(target) is CharacterPerception perception) {
				return perception.GetAggro(includeThreat, includeDistance);
			}
		}
		return 0f;
	}

	/// <summary>
	/// A null argument clears aggro toward everyone; a character with no perception entry is
	/// ignored.
	/// </summary>
	public void DumpAggro(Character towards = null) {
		if (towards != null) {
			if (perceivedIndex.TryGetValue(towards, out CharacterPerception perception)) {
				perception.DumpAggro();
				return;
			}
		} else {
			foreach (CharacterPerception perception in this.perceived) {
				perception.DumpAggro();
			}
		}
	}

	/// <summary>
	/// Aggro can be recorded toward a character never perceived: an entry is created first, then
	/// indexed and listed.
	/// </summary>
	public void DeltaAggro(Character target, string reason, float delta, float timeout = 15f, float min = float.MinValue, float max = float.MaxValue) {
		if (perceivedIndex.TryGetValue(target, out CharacterPerception perception)) {
			perception.DeltaAggro(reason, delta, timeout, min, max);
			return;
		}
		perception = new CharacterPerception(this, target);
		perception.DeltaAggro(reason, delta, timeout, min, max);
		perceivedIndex.Add(target, perception);
		perceived.Add(perception);
	}

	public void PerceiveCharacter(Character perceivedChar) {
		// Only the first sighting creates the entry, marks the target observed for the player's
		// faction, and passes race and kingdom information to the perceiver's pawn.
		if (!perceivedIndex.TryGetValue(perceivedChar, out CharacterPerception perception)) {
			perception = new CharacterPerception(this, perceivedChar);
			perceivedIndex.Add(perceivedChar, perception);
			perceived.Add(perception);
			if (Manager<FactionManager>.Instance.IsPlayerFaction(character.faction)) {
				if (!perceivedChar.observed) {
					perceivedChar.Observed();
				}
			}
			if (character.pawn != null && perceivedChar.pawn != null) {
				character.pawn.AddInformation(perceivedChar.pawn.raceInfo);
				character.pawn.AddInformation(perceivedChar.pawn.kingdomInfo);
			}
		}
		// A faction that differs from the snapshot triggers UpdateFaction, which also wipes aggro
		// toward this target.
		if (perceivedChar.faction != perception.faction) {
			perception.UpdateFaction();
		}
		// Every call refreshes lastSeen and position, which resets the forgetting timer in Tick.
		perception.Seen();
	}

	public override void Tick(float dt) {
		base.Tick(dt);
		// Iterates backwards because entries can be removed during the loop.
		for (int index = this.perceived.Count - 1; 0 <= index; --index) {
			var perceived = this.perceived[index];
			// clean up previously seen dead things
			var aggro = perceived.TickAggro(dt);
			bool forget = false;
			if (perceived.of == null) {
				forget = true;
			} else if (perceived.of.destroyed) {
				forget = true;
			} else if (perceived.of.offMap) {
				forget = true;
			} else if (aggro == 0f && perceived.lastSeen + 15f <= Manager<TimeManager>.Instance.seconds) {
				forget = true;
			}
			if (forget) {
				this.perceived.Remove(perceived);
				if (perceived.of != null) {
					this.perceivedIndex.Remove(perceived.of);
				}
			}
		}
		DecayBystanderRisks();
		DecayLineOfSights();
		DecayApproachability();
		DecayUnreachable();
	}

	/// <summary>
	/// Damage from a character raises aggro toward it; suppress chooses the stronger response, and
	/// hasBattle decides whether a battle is registered between the two sides.
	/// </summary>
	public override void TookDamage(Actor causer, float damage, ProjectileActor projectile) {
		base.TookDamage(causer, damage, projectile);
		if (causer is Character causerCharacter) {
			var suppress = false;
			var hasBattle = false;
			if (character.IsInBattleWith(causerCharacter)) {
				suppress = true;
				hasBattle = true;
			} else if (causerCharacter.commands != null && causerCharacter.commands.command is FightCommand combat) {
				if (combat.target.actor == character) {
					suppress = true;
					hasBattle = !combat.hunting;
				}
			} else if (character.faction != null) {
				// Asks whether one ordinary hit would push aggro past the threshold: existing
				// aggro 11 gives 26, which is above 25, while 10 gives exactly 25 and does not.
				if (GetAggro(causerCharacter, true, false) + 15f > MinThreatAggro) {
					suppress = true;
					hasBattle = character.type.genus == CharacterType.Genus.Humanoid;
				}
			} else {
				suppress = true;
				hasBattle = character.type.genus == CharacterType.Genus.Humanoid;
			}

			if (suppress) {
				// Suppressing hits add 25 toward a cap of 100; others add 15 toward a cap of 50,
				// so repeated hits give 15, 30, 45, then 50.
				DeltaAggro(causerCharacter, "TookDamage", MinThreatAggro, 60f, float.MinValue, 100f);
			} else {
				DeltaAggro(causerCharacter, "TookDamage", 15f, 60f, float.MinValue, 50f);
			}

			if (suppress && character.type.genus == CharacterType.Genus.Humanoid) {
				if (character.pawn != null && causerCharacter.pawn != null) {
					if (!character.AreEnemies(causerCharacter)) {
						// Information is created only when the two were not already enemies.
						new AmbushedInformation(causerCharacter.pawn, character.pawn);
					}
				}
			}

			if (hasBattle) { 
				// Sides start as the two characters; when their factions differ, each non-null
				// faction replaces its character as the side.
				BattleSide sideA = new BattleSide(character);
				BattleSide sideB = new BattleSide(causerCharacter);
				if (character.faction != causerCharacter.faction) {
					if (character.faction != null) {
						sideA = new BattleSide(character.faction);
					}
					if (causerCharacter.faction != null) {
						sideB = new BattleSide(causerCharacter.faction);
					}
				}
				Manager<FactionManager>.Instance.InBattleWith(sideA, sideB);
			}
		}
	}
}
