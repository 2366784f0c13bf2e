/*
 * Keeps a character near a leader: its belonging's owner, or a chosen member of its faction among
 * perceived characters. Score re-picks the target on a timer. Execute walks to the target with a
 * GotoCommand, relying on Score having set one.
 */
using System;
using UnityEngine;

public class HerdInstinct : Instinct
{
	TimeStamp nextHerdCheck;
	Character target;

	public HerdInstinct() {
		// The first check is staggered randomly 7.5 to 22.5 seconds out.
		nextHerdCheck = Manager<TimeManager>.Instance.seconds + 15.0f * (0.5f + UnityEngine.Random.value);
	}

	public HerdInstinct(OctSaveInitializer initializer) : base(initializer) {}


	/// <summary>
	/// Clears the target and postpones the next check by 90 to 150 seconds.
	/// </summary>
	public void ManuallyHerded()
	{
		target = null;
		nextHerdCheck = Manager<TimeManager>.Instance.seconds + 120.0f * (0.75f + UnityEngine.Random.value * 0.5f);
	}

	public override float Score()
	{
		if(instincts.character.resting)
			return 0f;

		if(instincts.character.downed)
			return 0f;

		if(target != null)
		{
			var diff = OctoberMath.DiffIgnoreFloorHeight(target.pos, instincts.character.pos);
			float dist = diff.magnitude;
			// While herding is the active instinct, it holds at 1 until within 2 units, then
			// scores 0 to let go.
			if(instincts.instinct == this)
			{
				if(dist < 2f)
					return 0f;
				else
					return 1f;
			}
		}

		if(Manager<TimeManager>.Instance.seconds > nextHerdCheck)
		{
			nextHerdCheck = Manager<TimeManager>.Instance.seconds + 15.0f * (0.5f + UnityEngine.Random.value);

			var prevTarget = target;
			float targetScore = 0f;

			target = null;
			// An owning character is followed first; other perceived characters are tried only
			// when there is none.
			if(instincts.character.belonging != null && instincts.character.belonging.owner != null)
			{
				var belongingFollow = instincts.character.belonging.owner.actor as Character;
				if(belongingFollow != null)
					target = belongingFollow;
			}

			if(target == null)
			{
				bool canHerd = false;
				// Only herd types or members of a non-pawn party pick a companion.
				if(instincts.character.type.herd)
					canHerd = true;
				else if(instincts.character.nonPawnParty != null)
					canHerd = true;

				if(canHerd)
				{
					instincts.character.perception.VisitPerceived((CharacterPerception perceived) =>
					{
						if (perceived.of.offMap)
							return;
						if (perceived.of.dead)
							return;

						if (perceived.of.faction == instincts.character.faction)
						{
							// Outside a party, the companion must be the same type and, if it
							// belongs to something, belong to this faction's belongings.
							if (instincts.character.nonPawnParty == null)
							{
								if (perceived.of.type != instincts.character.type)
									return;
								if (perceived.of.belonging != null && perceived.of.belonging.owner != instincts.character.faction.belongings)
									return;
							}
							var diff = OctoberMath.DiffIgnoreFloorHeight(perceived.of.pos, instincts.character.pos);
							float dist = diff.magnitude;

							// The score is 1/dist with random jitter, plus 1 if the other already
							// herds toward us, plus 0.5 for the previous target. At 4 units,
							// unjittered, a previous target scores 0.25 + 0.5 = 0.75.
							float perceivedScore = (dist > 0f ? (1.0f / dist) : 1f);
							perceivedScore *= OctoberMath.DistributedRandom(0.75f, 1.25f, 2f);

							var perceivedHerd = perceived.of.instincts.instinct as HerdInstinct;
							if(perceivedHerd != null && perceivedHerd.target == instincts.character)
								perceivedScore += 1f;

							if(perceived.of == prevTarget)
								perceivedScore += 0.5f;

							if(perceivedScore > targetScore)
							{
								target = perceived.of;
								targetScore = perceivedScore;
							}
						}
					});
				}
			}

			// if we found a target and the target isn't already targeting us
			if(target != null)
			{
				// A target that already herds toward this character is not approached, so the two
				// do not chase each other.
				bool hasTarget = true;
				if(target.instincts != null)
				{
					var targetHerd = target.instincts.instinct as HerdInstinct;
					if(targetHerd != null && targetHerd.target == instincts.character)
						hasTarget = false;
				}

				if(hasTarget)
				{
					var diff = OctoberMath.DiffIgnoreFloorHeight(target.pos, instincts.character.pos);
					float dist = diff.magnitude;
					// Herding starts at 0.25 only beyond 4 units and never interrupts grazing.
					// Otherwise the target is kept but the score is 0.
					if(!(instincts.instinct is GrazeInstinct) && dist > 4.0f)
						return 0.25f;
				}
			}
		}

		return 0f;
	}

	public override NeedDeltaReason ComfortState()
	{
		return new NeedDeltaReason("Herding", 2f);
	}

	public override void Execute()
	{
		base.Execute();

		if(command == null)
		{
			AttemptCommand(new GotoCommand(instincts.character, target, target.pos, false));
		}
	}
}
