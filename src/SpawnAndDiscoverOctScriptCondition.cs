/*
 * Brings the context party onto the map at the first place, but only when that place is playing
 * and is the party's destination. The party is added there and camps at a spot near home, and each
 * member placed on walkable ground nearby is marked observed. Each failed precondition traces its
 * reason and scores 0.
 */
using UnityEngine;

public class SpawnAndDiscoverOctScriptCondition : OctScriptCondition
{
	public SpawnAndDiscoverOctScriptCondition(OctDatGlobalInitializer initializer) : base(initializer)
	{
	}

	public override float Score(OctScriptContext context)
	{
		Party party = context.GetValue(this.partyKey) as Party;
		if (party != null)
		{
			if (Manager<KingdomManager>.Instance.places[0].playing)
			{
				if (party.destination == Manager<KingdomManager>.Instance.places[0])
				{
					party.destination.AddParty(party, true);
					TilePos value = Manager<ZoneManager>.Instance.SpotNearHome(null, null, true, 3, 5);
					party.SetCampPos(value);
					// Scores 1 once a nav spot is found, even if some members could not be placed.
					if (Manager<PathingManager>.Instance.ClosestNavSpot(null, value, ref value, BlockingQuery.Pathing, true, false, null, 100))
					{
						foreach (Pawn pawn in party.members)
						{
							TilePos position2 = value;
							if (Manager<TerrainManager>.Instance.ClosestWalkable(position2, ref position2) && pawn.character.TryPlaceOnMap((Vector3)position2, 5f))
							{
								pawn.character.Observed();
							}
						}
						return 1f;
					}
					OctScript.MaybeTrace("Failed To Find Spot", this);
				}
				else
				{
					OctScript.MaybeTrace("Party Not Headed To Player", this);
				}
			}
			else
			{
				OctScript.MaybeTrace("Not Playing", this);
			}
		}
		else
		{
			OctScript.MaybeTrace("No Party", this);
		}
		return 0f;
	}

	public string partyKey = "party";
}
