/*
 * Finds and runs a grudge fight at the player's home. The condition visits each pawn present there
 * and the pawns it perceives, keeping pairs on the same side of the player faction where the
 * opinion is Dislikes or worse and neither side is in a FightMoment. It samples one pair weighted
 * by negative opinion and writes attacker and target into the context. FightMoment adds both as
 * participants and drives aggro every tick, letting only the attacker strike until its first hit
 * lands; after that the target may fight back. The moment ends when either side dies, is downed or
 * leaves the map, or when the attacker fights someone else.
 */
using System;
using UnityEngine;

public class FightMomentOctScriptCondition : OctScriptCondition
{
	public FightMomentOctScriptCondition(OctDatGlobalInitializer initializer) : base(initializer) {}

	public override float Score(OctScriptContext context)
	{
		float totalChance = 0;
		float chosenChance = 0;
		
		bool hasFight = false;

		if (Manager<KingdomManager>.Instance.playerKingdom != null)
			Manager<KingdomManager>.Instance.playerKingdom.home.VisitPresent(VisitPawn);

		// Returns 1 if any candidate pair was seen, whichever pair ended up chosen.
		return totalChance > 0 ? 1 : 0;

		void CheckForFight(Moment moment)
		{
			if (moment is FightMoment)
				hasFight = true;
		}

		void VisitPawn(Pawn pawn)
		{
			Character character = pawn.character;
			if (character.offMap)
				return;
			if (character.downed)
				return;
			if (character.dead)
				return;

			if (character.commands.command is FightCommand)
				return;

			// hasFight is shared by the local functions, so it is reset before every VisitMoments
			// pass.
			hasFight = false;
			character.VisitMoments(CheckForFight);
			if (hasFight)
				return;
			
			character.perception.VisitPerceived(VisitPerceived);

			void VisitPerceived(CharacterPerception perceived)
			{
				Character perceivedCharacter = perceived.of;
				if (perceivedCharacter.pawn == null)
					return;
				if (perceivedCharacter.offMap)
					return;
				if (perceivedCharacter.downed)
					return;
				if (perceivedCharacter.dead)
					return;

				// Pairs where exactly one side belongs to the player faction are skipped.
				if (Manager<FactionManager>.Instance.IsPlayerFaction(character.faction) != Manager<FactionManager>.Instance.IsPlayerFaction(perceivedCharacter.faction))
					return;
				
				float opinion = pawn.GetOpinionValue(perceivedCharacter.pawn, true);
				if (Opinion.ToStrength(opinion) <= Opinion.Strength.Dislikes)
				{
					hasFight = false;
					perceivedCharacter.VisitMoments(CheckForFight);
					if (hasFight)
						return;

					// This is weighted reservoir sampling: each candidate replaces the current
					// choice with probability chance / totalChance. For example, an opinion of -2
					// gives chance 2 and is always taken first. A second candidate with chance 6
					// then replaces it with probability 6/8, so the final pick is proportional to
					// the weights.
					float chance = -opinion;
					totalChance += chance;
					if (UnityEngine.Random.value * totalChance < chance)
					{
						chosenChance = chance;
						context.SetValue("attacker", pawn);
						context.SetValue("target", perceivedCharacter.pawn);
					}
				}
			}
		}
	}
}

public class FightMoment : Moment
{
	public Character attacker = null;
	public Character target = null;
	public bool started = false;
	public TimeStamp timeout;

	public Notification notification { get; private set; }
	
	public FightMoment(MomentType type, OctScriptContext context) : base(type, context)
	{
		timeout = Manager<TimeManager>.Instance.seconds + TimeManager.SecondsPerDay * (0.5f + UnityEngine.Random.value);

		Pawn attacker = context.GetValue("attacker") as Pawn;
		if (attacker == null)
		{
			End();
			return;
		}
		
		Pawn target = context.GetValue("target") as Pawn;
		if (target == null)
		{
			End();
			return;
		}
		
		this.attacker = attacker.character;
		AddParticipant(this.attacker);
		this.target = target.character;
		AddParticipant(this.target);
	}

	public FightMoment(OctSaveInitializer initializer) : base(initializer)
	{
	}

	/// <summary>
	/// Losing either fighter as a participant ends the fight.
	/// </summary>
	public override void RemoveParticipant(Character participant)
	{
		base.RemoveParticipant(participant);
		
		End();
	}

	/// <summary>
	/// Each side drops its aggro toward the other, so no leftover grudge keeps them fighting once
	/// the moment is over.
	/// </summary>
	protected override void Ended()
	{
		if (notification != null)
		{
			notification.Destroy();
			notification = null;
		}

		if (attacker != null)
			if (attacker.perception != null)
				attacker.perception.DumpAggro(target);
		
		if (target != null)
			if (target.perception != null)
				target.perception.DumpAggro(attacker);
		
		base.Ended();
	}

	public override bool PreventMicro(Character character)
	{
		if (character == attacker)
			return true;

		return false;
	}

	/// <summary>
	/// The attacker may hit only the target. The target may hit back only after started is set.
	/// Every other pair gets false.
	/// </summary>
	public override bool AllowedToFight(Character attacker, Character target)
	{
		if (attacker == this.attacker)
			return target == this.target;
		
		return attacker == this.target && started && target == this.attacker;
	}

	public override void TookDamage(Character victim, Character causer)
	{
		base.TookDamage(victim, causer);
		
		// The first damage the attacker deals to the target is what opens the target's right to
		// fight back.
		if (victim == target && causer == attacker)
			started = true;
	}

	public override void Tick(float dt)
	{
		base.Tick(dt);

		if (attacker.dead)
		{
			End();
			return;
		}

		if (attacker.downed)
		{
			End();
			return;
		}

		if (attacker.offMap)
		{
			End();
			return;
		}

		if (target.dead)
		{
			End();
			return;
		}

		if (target.downed)
		{
			End();
			return;
		}
		
		if (target.offMap)
		{
			End();
			return;
		}

		if (attacker.observed)
		{
			// The toast and notification fire once, the first tick after the fight starts while
			// the attacker is observed. The game auto-pauses only if the UI is visible.
			if (started && notification == null)
			{
				Manager<ToastManager>.Instance.QueueToast(attacker.GetName() + " has started a fight with " + target.GetName() + "!");
				notification = new Notification(attacker.GetName() + " has started a fight with " + target.GetName() + "!");
				
				if (Manager<PropManager>.Instance.IsVisible("UI"))
					Manager<TimeManager>.Instance.AutoPause();
			}
		}
		
		// Aggro is pushed every tick. The target's aggro is added only after the attacker has
		// landed a hit.
		attacker.perception.DeltaAggro(target, "Wants to fight!", 1000, 10f, float.MinValue, 1000f);
		if (started)
			target.perception.DeltaAggro(attacker, "Fighting Back!", 1000, 10f, float.MinValue, 1000f);

		// An attacker with no fight command keeps the moment running. An attacker fighting anyone
		// other than the target ends it.
		if (attacker.commands.command is FightCommand fightCommand)
		{
			if (fightCommand.target == target)
				return;
			
			End();
			return;
		}
	}
}
