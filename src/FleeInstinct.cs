/*
 * Makes a character run from a close threatening character, nearby fire or incoming projectiles.
 * Score picks the source and stores it in from or fromTile. Execute builds a FleeCommand from
 * whichever was stored, preferring the character.
 */
using UnityEngine;

public class FleeInstinct : Instinct
{
	Character from;
	TilePos fromTile = TilePos.Invalid;

	public FleeInstinct() {}
	public FleeInstinct(OctSaveInitializer initializer) : base(initializer) {}

	public override float Score()
	{
		if(instincts.character.enlisted)
			return 0f;

		if(instincts.character.rabid)
			return 0f;

		bool checkFire = true;

		// Fire is ignored while the work instinct wants a firefighting command.
		var workInstinct = instincts.GetInstinctOfType<WorkInstinct>();
		if (workInstinct != null && workInstinct.desiredCommand != null)
			if(Manager<CommandManager>.Instance.IsFireFighting(workInstinct.desiredCommand))
				checkFire = false;

		// While a flee command runs, fleeing a character holds at 10 and fleeing fire at 2. A fire
		// flee is cancelled once firefighting takes over.
		if(command != null)
		{
			if(from != null)
				return 10f;
			if (checkFire)
				return 2f;

			command.Cancel();
		}

		CharacterPerception closestThreat = null;
		from = null;
		fromTile = TilePos.Invalid;

		// Only characters closer than 3 units count, and the loop keeps the nearest.
		float distToThreat = 3f;
		foreach(var perceived in instincts.character.perception.perceived)
		{
			if(perceived.of.offMap)			continue;
			if(perceived.of.dead)			continue;
			if(perceived.of.resting)		continue;
			if(perceived.of.downed)			continue;
			if(perceived.of.attachedTo != null)				continue;
			if(perceived.faction == instincts.character.faction)			continue;

			if(perceived.of.statusEffects.GetEffect("Ignored") != null)
				continue;

			// More than 15 seconds past lastAttacked, a character is skipped unless its aggro is
			// above 25.
			if(Manager<TimeManager>.Instance.seconds > perceived.of.lastAttacked + 15f)
				if(perceived.GetAggro(true, true) <= 25f)
					continue;
			var diff = perceived.position - instincts.character.pos;

			float dist = diff.magnitude;
			float aggro;

			if (dist < distToThreat)
			{
				closestThreat = perceived;
				aggro = perceived.GetAggro(true, true);

				from = perceived.of;
				distToThreat = dist;
			}
		}

		if(closestThreat != null)
		{
			// A threat with aggro 25 or less gives 10. Above 25, a monster flees unless its
			// FightInstinct is aggressive, and others flee when not allowed to fight it.
			if(closestThreat.GetAggro(true, true) > 25f)
			{
				if(instincts.character.type.genus == CharacterType.Genus.Monster)
				{
					var aggressiveInstinct = instincts.GetInstinctOfType<FightInstinct>();
					if(aggressiveInstinct != null)
					{
						if(!aggressiveInstinct.aggressive)
							return 10f;
					}
					else
						return 10f;
				}
				else if(!instincts.character.AllowedToFight(closestThreat.of))
					return 10f;
			}
			else
				return 10f;
		}

		if(checkFire)
		{
			var fireHandle = Manager<FireManager>.Instance.GetHandleAt(instincts.character.pos, 2f);
			if(fireHandle != FireHandle.Invalid)
			{
				fromTile = (TilePos)Manager<FireManager>.Instance.GetFire(fireHandle).pos;
				return 2f;
			}
		}

		// Projectile fire on the character's tile triggers fleeing only outside a fight.
		if ((instincts.character.commands.command as FightCommand) == null)
		{
			if (Manager<ProjectileManager>.Instance.UnderFire((TilePos)instincts.character.pos))
			{
				fromTile = instincts.character.tilePos;
				return 2f;
			}
		}

		return 0f;
	}

	public override NeedDeltaReason ComfortState()
	{
		return new NeedDeltaReason("Fleeing", -30f);
	}

	public override void Execute()
	{
		base.Execute();

		if(command == null)
		{
			if(from != null)
				AttemptCommand(new FleeCommand(instincts.character, from));
			else
				AttemptCommand(new FleeCommand(instincts.character, (Vector3)fromTile));
		}
	}
}
