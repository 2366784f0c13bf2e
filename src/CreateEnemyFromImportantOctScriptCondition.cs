/*
 * Picks an important pawn outside the player's kingdom and rival, and makes sure they belong to a
 * kingdom not at war with the player. It then tries to make them that kingdom's ruler, so the
 * kingdom can be stored under destinationKey as the enemy. The world changes along the way: the
 * pawn may join a kingdom and move to its home, their Ambition may rise, and the current ruler
 * takes 10000 damage. Each failed step traces a message and scores 0.
 */
using UnityEngine;

public class CreateEnemyFromImportantOctScriptCondition : OctScriptCondition
{
	public CreateEnemyFromImportantOctScriptCondition(OctDatGlobalInitializer initializer) : base(initializer)
	{
	}

	public override float Score(OctScriptContext context)
	{
		Pawn pawn = null;
		foreach (Pawn pawn2 in Manager<KingdomManager>.Instance.importantPawns)
		{
			if (Manager<KingdomManager>.Instance.playerRival == null || !(pawn2.title.kingdom == Manager<KingdomManager>.Instance.playerRival))
			{
				// Selection priority: an eligible ruler ends the search at once. An eligible
				// non-ruler replaces any earlier pick, so the last one wins. A kingless pawn is
				// kept only if nothing was picked yet.
				if (pawn2.title.type == PawnTitleType.Ruler)
				{
					if (!Manager<KingdomManager>.Instance.IsPlayerKingdom(pawn2.title.kingdom) && !pawn2.title.kingdom.AtWar(Manager<KingdomManager>.Instance.playerKingdom))
					{
						pawn = pawn2;
						break;
					}
				}
				else if (pawn2.title.kingdom != null)
				{
					if (!Manager<KingdomManager>.Instance.IsPlayerKingdom(pawn2.title.kingdom) && !pawn2.title.kingdom.AtWar(Manager<KingdomManager>.Instance.playerKingdom))
					{
						pawn = pawn2;
					}
				}
				else if (pawn == null)
				{
					pawn = pawn2;
				}
			}
		}
		if (pawn == null)
		{
			OctScript.MaybeTrace("No Important People", this);
			return 0f;
		}
		if (pawn.title.kingdom == null)
		{
			// A kingless pick joins, as a noble, the first kingdom that is neither the player's,
			// the rival, nor at war with the player.
			Kingdom kingdom = null;
			foreach (Kingdom kingdom2 in Manager<KingdomManager>.Instance.kingdoms)
			{
				if (!Manager<KingdomManager>.Instance.IsPlayerKingdom(kingdom2) && kingdom2 != Manager<KingdomManager>.Instance.playerRival && !kingdom2.AtWar(Manager<KingdomManager>.Instance.playerKingdom))
				{
					kingdom = kingdom2;
					break;
				}
			}
			if (kingdom != null)
			{
				pawn.Transfer(PawnTransferReason.Joined, kingdom, PawnTitleType.Noble, null, null, false);
			}
		}
		if (pawn.title.kingdom == null)
		{
			OctScript.MaybeTrace("Failed To Join Kingdom", this);
			return 0f;
		}
		if (pawn.title.type != PawnTitleType.Ruler)
		{
			if (pawn.place != pawn.title.kingdom.home)
			{
				if (pawn.place != null)
				{
					pawn.place.RemoveFromPlace(pawn);
				}
				pawn.title.kingdom.home.AddToPlace(pawn, true);
			}
			// Raises Ambition to at least 1250. At 1000 the delta is 250; at 1300 it is 0.
			pawn.character.stats.DeltaStat("Ambition", Mathf.Max(1250 - pawn.GetAmbition(), 0), float.MinValue, float.MaxValue);
			pawn.title.kingdom.ruler.character.Damage(null, 10000f);
			// The title is checked again after the damage, and unless the pawn now holds the Ruler
			// title the step fails.
			if (pawn.title.type != PawnTitleType.Ruler)
			{
				OctScript.MaybeTrace("Failed To Become Ruler", this);
				return 0f;
			}
		}
		if (pawn.title.kingdom != null)
		{
			context.SetValue(this.destinationKey, pawn.title.kingdom);
			return 1f;
		}
		OctScript.MaybeTrace("Failed To Join Kingdom", this);
		return 0f;
	}

	public string destinationKey = "enemy";
}
