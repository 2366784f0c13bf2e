/*
 * Chooses and pursues a fight target for a character. Score runs first and caches target and
 * useRanged. A micro-managed FightCommand wins outright. Otherwise perceived enemies are rated,
 * recorded blocking props may replace the target, and nearby strategic props may be sought. An
 * aggression gate can still drop the target. Execute reads the cached values and either updates
 * the current FightCommand or issues a new one, so it depends on Score having run. Activate draws
 * a weapon and Deactivate stows everything.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class FightInstinct : Instinct
{
	/// <summary>
	/// Whether the fight should use the ranged attack; rewritten on every Score call and pushed
	/// into the FightCommand by Execute.
	/// </summary>
	bool useRanged;
	/// <summary>
	/// Earliest time of the next random aggression roll; a zero stamp means no roll has happened
	/// yet, so the first roll is immediate.
	/// </summary>
	TimeStamp nextAggressionCheck;

	/// <summary>
	/// A prop that blocks a step from tile from in direction dir, kept so the character can attack
	/// it to clear the way.
	/// </summary>
	struct BlockingProp
	{
		public TilePos from;
		public StepDirection dir;
		public PropActor prop;
	}
	/// <summary>
	/// Null until the first AddBlockingProp, and set back to null when pruning in Score empties it.
	/// </summary>
	List<BlockingProp> blockingProps;

	public void AddBlockingProp(TilePos from, StepDirection dir, PropActor prop)
	{
		if (blockingProps == null)
			blockingProps = new List<BlockingProp>();

		// An entry matching in prop, tile and direction is ignored, so repeated reports of the
		// same blockage do not stack.
		foreach (var blocking in blockingProps)
			if (blocking.prop == prop && blocking.from == from && blocking.dir == dir)
				return;

		var newBlocking = new BlockingProp();
		newBlocking.from = from;
		newBlocking.prop = prop;
		newBlocking.dir = dir;
		blockingProps.Add(newBlocking);
	}
	
	public Actor target { get; private set; }
	public bool aggressive { get; private set; }

	public FightInstinct() {}
	public FightInstinct(OctSaveInitializer initializer) : base(initializer) {}

	public override float Score()
	{
		if(instincts.character.beingExecuted)
			return 0.0f;

		var rangedAttack = instincts.character.GetRangedAttackType(false);

		var fightCommand = instincts.character.commands.command as FightCommand;
		
		// Player micro-management overrides every other choice with score 15, taking target and
		// ranged mode from the command.
		if(instincts.character.commands.micro && fightCommand != null)
		{
			if(fightCommand.target.actor != null)
			{
				target = fightCommand.target.actor;
				useRanged = fightCommand.useRanged;

				if(target as Character is Character)
				{
					// If the target is perceived, EvaluateTarget may override the command's ranged
					// choice; its score is discarded.
					var targetPerception = instincts.character.perception.GetPerception(target as Character);
					if(targetPerception != null)
						targetPerception.EvaluateTarget(rangedAttack, out useRanged);
				}
				return 15.0f;
			}
			else
				target = null;
			useRanged = fightCommand.useRanged;
			return 15.0f;
		}

		float score = 0.0f;
		// Kept so the prop search below can favour the previous target.
		var lastTarget = target;
		useRanged = rangedAttack != null;
		target = null;
		foreach(var perceived in instincts.character.perception.perceived)
		{
			if(perceived.of == null)
				continue;
			if(perceived.of.destroyed != false)
				continue;
			if(perceived.of.offMap != false)
				continue;
			if(perceived.of.dead != false)
				continue;

			if(perceived.of.statusEffects.GetEffect("Ignored") != null)
				continue;

			// Among allowed, living, on-map, non-ignored targets, the highest positive
			// EvaluateTarget score wins; ties keep the earlier one.
			if(instincts.character.AllowedToFight(perceived.of))
			{
				bool newUseRanged;
				float s = perceived.EvaluateTarget(rangedAttack, out newUseRanged);
				if(s > 0.0f)
				{
					if(s > score)
					{
						score = s;
						useRanged = newUseRanged;
						target = perceived.of;
					}
				}
			}
		}

		if (blockingProps != null)
		{
			// Walks backwards so RemoveAt does not skip entries. The list only empties when bI is
			// 0, so setting it to null also ends the loop.
			for (var bI = blockingProps.Count - 1; bI >= 0; --bI)
			{
				if (blockingProps[bI].prop.destroyed)
				{
					blockingProps.RemoveAt(bI);
					if (blockingProps.Count == 0)
						blockingProps = null;
				}
				else if (!blockingProps[bI].prop.buildStarted)
				{
					blockingProps.RemoveAt(bI);
					if (blockingProps.Count == 0)
						blockingProps = null;
				}
				else
				{
					var dir = PathingManager.DeltaFromStep(blockingProps[bI].dir);
					// Drops the entry once the character is no longer short of the blocked edge,
					// whose midpoint is from plus half a step. With from (0,0), dir (1,0) and the
					// character at (0.2,0) the dot is 0.3 and the entry stays; at (0.6,0) it is
					// -0.1 and the entry is dropped.
					if (Vector3.Dot((Vector3)blockingProps[bI].from + dir * 0.5f - instincts.character.pos, dir) <= 0.0f)
					{
						blockingProps.RemoveAt(bI);
						if (blockingProps.Count == 0)
							blockingProps = null;
					}
					else
					{
						if (target != null)
						{
							// The prop replaces the target only when the target lies ahead in the
							// blocked direction; otherwise the next entry is tried.
							if (Vector3.Dot(target.pos - instincts.character.pos, dir) <= 0.0f)
								continue;
							target = blockingProps[bI].prop;
							break;
						}
						else
						{
							target = blockingProps[bI].prop;
							useRanged = false;
							break;
						}
					}
				}
			}
		}

		bool seekOutThreats = false;

		// Monsters always look for structures to attack; humanoids do so only with no target while
		// their faction is in battle.
		if(instincts.character.type.genus == CharacterType.Genus.Monster)
		{
			seekOutThreats = true;
		}
		else if(instincts.character.type.genus == CharacterType.Genus.Humanoid)
		{
			if (target == null)
			{
				if (Manager<FactionManager>.Instance.IsInBattle(instincts.character))
					seekOutThreats = true;
			}
		}

		if(seekOutThreats)
		{
			// seek out enemies with structures
			float s;
			PropActor prop = Manager<PropManager>.Instance.HighestScoringPropByPred((PropActor potProp) => {
				if (!potProp.type.strategic)
					return 0f;

				if (instincts.character.type.genus == CharacterType.Genus.Humanoid)
				{
					if (potProp.faction != null)
					{
						if (!instincts.character.AreEnemies(potProp.faction))
							return 0f;
					}
					else
						return 0f;
				}

				// Strategic props score 10, floors 1 and stairs 2, plus 1/dist, plus 1 for the
				// last target; anything beyond 10 units scores 0. A wall 4 units away that was the
				// last target scores 10 + 0.25 + 1 = 11.25.
				float propScore = 10f;
				if (potProp.type.IsChildOf("Oct.Props.Categories.Floors"))
					propScore = 1f;
				else if (potProp.type.IsChildOf("Oct.Props.Categories.Stairs"))
					propScore = 2f;

				var distVec = OctoberMath.DiffIgnoreFloorHeight(potProp.pos, instincts.character.pos);
				var dist = distVec.magnitude;
				if (dist > 10f)
					return 0f;

				if (dist > 0f)
					propScore += 1.0f / dist;

				if (potProp == lastTarget)
					propScore += 1f;

				// Without a ranged attack, the prop must be reachable and approachable on foot.
				if (rangedAttack == null)
				{
					if (instincts.character.perception.IsUnreachable(potProp))
						return 0f;

					if (!instincts.character.perception.IsApproachable(potProp))
						return 0f;
				}

				return propScore;
			}, out s, PropState.StartedOrCompleted);
			// The prop must beat the best perception score; the blocking-prop step leaves score
			// unchanged.
			if (s > score)
			{
				target = prop;
				score = s;
				useRanged = rangedAttack != null;
			}
		}

		// Once aggressive, the character stays so until it has no target. Even then, only types
		// with aggression below 1 calm down, and the next roll waits 15 to 15.5 seconds.
		if (aggressive)
		{
			if(target == null)
			{
				if (instincts.character.type.aggression < 1f)
				{
					aggressive = false;
					nextAggressionCheck = Manager<TimeManager>.Instance.seconds + 15f + 0.5f * UnityEngine.Random.value;
				}
			}
		}
		else
		{
			// become aggressive?
			if(target != null)
			{
				if(instincts.character.rabid)
					aggressive = true;
				else if(instincts.character.faction != null)
					aggressive = true;
				else if(nextAggressionCheck.IsZero() || Manager<TimeManager>.Instance.seconds > nextAggressionCheck)
				{
					aggressive = UnityEngine.Random.value < instincts.character.type.aggression;
					nextAggressionCheck = Manager<TimeManager>.Instance.seconds + 15f + 0.5f * UnityEngine.Random.value;
				}
			}

			// A target found while not aggressive is discarded, so the instinct scores as if none
			// existed.
			if(aggressive == false)
				target = null;
		}

		// A non-micro FightCommand against a character that is not being hunted keeps score 15.
		if(fightCommand != null)
		{
			var fightTarget = fightCommand.target.actor;
			if (fightTarget is Character && !fightCommand.hunting)
				return 15.0f;
		}

		// Enlisted characters keep 2.5 with no target, so the instinct can still win against lower
		// scores.
		if(target != null)
			return 5.0f;
		else if(instincts.character.enlisted)
			return 2.5f;
		return 0.0f;
	}

	public override void Activate()
	{
		base.Activate();
		if(instincts.character.inventory != null)
		{
			// Draws the secondary weapon when the ranged attack comes from it, otherwise the
			// primary.
			if(instincts.character.GetRangedAttackType(false) is SecondaryWeaponCharacterRangedAttackType)
				instincts.character.inventory.Draw("Secondary");
			else
				instincts.character.inventory.Draw("Primary");
		}

		instincts.character.UpdateIdleAnimation();
	}

	public override void Deactivate()
	{
		base.Deactivate();
		if(instincts.character.inventory != null)
			instincts.character.inventory.StowAll();

		instincts.character.UpdateIdleAnimation();
	}

	public override NeedDeltaReason ComfortState()
	{
		return new NeedDeltaReason("Fighting", -15);
	}

	public override void Execute()
	{
		base.Execute();

		var targetActor = target as Character;

		var fightCommand = instincts.character.commands.command as FightCommand;
		if(fightCommand != null)
		{
			// When the command already has this target, only its settings are synced.
			// completeWhenTargetDowned is set opposite to target.downed: a standing target ends
			// the command once downed, while an already downed one does not.
			if(fightCommand.target == target)
			{
				if(fightCommand.useRanged != useRanged)
					fightCommand.SetUseRanged(useRanged);
				if(targetActor != null)
				{
					if(!fightCommand.hunting && fightCommand.completeWhenTargetDowned == targetActor.downed)
						fightCommand.SetCompleteWhenTargetDowned(!targetActor.downed);
				}
				return;
			}

			// Otherwise the existing command is retargeted, when it allows that, rather than
			// replaced.
			if(fightCommand.CanRetarget(false))
			{
				fightCommand.SetTarget(target);
				fightCommand.SetUseRanged(useRanged);
				if(targetActor != null)
					fightCommand.SetCompleteWhenTargetDowned(!targetActor.downed);

				return;
			}
		}

		fightCommand = new FightCommand(instincts.character, target, useRanged);
		if(targetActor != null)
			fightCommand.SetCompleteWhenTargetDowned(!targetActor.downed);
		// Any other case issues a new FightCommand at priority -20; AttemptCommand records it only
		// if the character accepts it.
		fightCommand.SetPriority(-20f);
		AttemptCommand(fightCommand);
	}
}
