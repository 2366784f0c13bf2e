/*
 * Generates a visiting party for the player's kingdom: a leader plus a random number of
 * companions, all positioned at the kingdom home. The party is given a wander quest toward that
 * home, the quest is marked important, and the party is stored under destinationKey. It scores 1
 * in every case.
 */
using System;
using UnityEngine;

public class CreateVisitorsOctScriptCondition : OctScriptCondition
{
	public CreateVisitorsOctScriptCondition(OctDatGlobalInitializer initializer) : base(initializer)
	{
	}

	public override float Score(OctScriptContext context)
	{
		// The third argument is the ruler's prestige scaled by a squared random value. For
		// example, a value of 0.5 with prestige 100 gives 25.
		Pawn pawn = Manager<KingdomManager>.Instance.GeneratePawn(Manager<KingdomManager>.Instance.playerKingdom.ruler, 0f, Mathf.RoundToInt(Mathf.Pow(UnityEngine.Random.value, 2f) * Manager<KingdomManager>.Instance.playerKingdom.ruler.GetPrestige()), float.MaxValue, null);
		pawn.SetPosition(Manager<KingdomManager>.Instance.playerKingdom.home.pos);
		pawn.GoTo(Manager<KingdomManager>.Instance.playerKingdom.home.pos);
		Party party = new Party(pawn);
		// Squaring the random value skews it toward 0, so small parties are more likely. A value
		// of 0.5 gives 0.75 before conversion to an integer.
		int num = OctoberMath.FloorToInt(0f + Mathf.Pow(UnityEngine.Random.value, 2f) * 3f);
		for (int i = 0; i < num; i++)
		{
			Pawn pawn2 = Manager<KingdomManager>.Instance.GeneratePawn(Manager<KingdomManager>.Instance.playerKingdom.ruler, 0.25f, Mathf.RoundToInt(Mathf.Pow(UnityEngine.Random.value, 2f) * Manager<KingdomManager>.Instance.playerKingdom.ruler.GetPrestige()), float.MaxValue, null);
			party.AddMember(pawn2, true);
			pawn2.SetPosition(Manager<KingdomManager>.Instance.playerKingdom.home.pos);
		}
		WanderQuest wanderQuest = new WanderQuest(party, Manager<KingdomManager>.Instance.playerKingdom.home);
		wanderQuest.SetImportant(true);
		context.SetValue(this.destinationKey, party);
		return 1f;
	}

	public string destinationKey = "party";
}
