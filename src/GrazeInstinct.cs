/*
 * Drives a hungry character to eat grazeable foliage and applies starvation pain. Score picks the
 * foliage and Execute issues a GrazeCommand for it; a blocked command blacklists that foliage.
 */
using System;
using System.Collections.Generic;

public class GrazeInstinct : Instinct
{
	public GrazeInstinct(OctSaveInitializer initializer) : base(initializer) {}
	public GrazeInstinct() {}

	float foodPerGraze;
	TimeStamp lastTargetCheck;
	Foliage target;
	StatModifier pain;

	List<Foliage> blacklist = new List<Foliage>();

	public override float Score()
	{
		var food = instincts.character.stats.GetStatValue("Food");
		// Grazing aims for food up to a quarter of max. With max 100 and food 10 the score is 1 -
		// 10/25 = 0.6.
		var desiredFood = instincts.character.stats.GetStatMax("Food") * 0.25f;

		if(command != null)
			return 1.0f - food / desiredFood;

		if(food < desiredFood)
		{
			// The target is searched again within 25 units when it is lost or destroyed, when its
			// health is 10 or less, or when it is 15 seconds old.
			if(target == null || target.destroyed || target.health <= 10.0f || Manager<TimeManager>.Instance.seconds > lastTargetCheck + 15.0f)
			{
				lastTargetCheck = Manager<TimeManager>.Instance.seconds;
				target = Manager<FoliageManager>.Instance.ClosestFoliageByPred(instincts.actor.pos, (Foliage foliage) =>
				{
					if(blacklist.Contains(foliage))
						return false;

					if(!foliage.type.grazeable)
						return false;

					if(!foliage.CanPathTo(instincts.actor, null))
						return false;

					return true;
				}, 25.0f);
			}

			if(target != null)
				return 1.0f - food / desiredFood;
		}

		return 0.0f;
	}

	public override void Tick(float dt)
	{
		base.Tick(dt);
		// Pain starts below -50 food: at -70 food, pretendFood is 20 and pain is floor(4.0) = 4.
		// One modifier is created, then updated, and removed once pain reaches 0.
		var pretendFood = -instincts.character.stats.GetStatValue("Food") - 50.0f;
		var painness = OctoberMath.FloorToInt(pretendFood * 0.2f);
		if(painness > 0)
		{
			if(pain == null)
				pain = instincts.character.stats.AddStatModifier("Pain", "Starvation", painness);
			else
				pain.SetModifier(painness);
		}
		else if(pain != null)
		{
			instincts.character.stats.RemoveStatModifier(pain);
			pain = null;
		}
	}

	public override NeedDeltaReason ComfortState()
	{
		return new NeedDeltaReason("Grazing", 10.0f);
	}

	/// <summary>
	/// Blocked foliage is excluded from later searches for as long as this instinct lives.
	/// </summary>
	void BlacklistTarget(Command command)
	{
		blacklist.Add(target);
		target = null;
	}

	public override void Execute()
	{
		base.Execute();

		if(command == null)
		{
			AttemptCommand(new GrazeCommand(instincts.character, target, foodPerGraze) { onBlocked = BlacklistTarget });
		}
	}
}
