/*
 * Turns the party under partyKey against the player's ruler, then picks a noble of the player's
 * kingdom to be drawn toward the party leader's side. Each member's opinion of the player's ruler
 * drops by that opinion plus 0.5, never by less than zero. The chosen noble's opinion of their own
 * ruler drops likewise, plus 2, and the noble and leader each gain 10 opinion of the other. It
 * scores 1 only when a noble is chosen.
 */
using System;
using UnityEngine;

public class TriggerWantsToLeaveToOctScriptCondition : OctScriptCondition
{
	public TriggerWantsToLeaveToOctScriptCondition(OctDatGlobalInitializer initializer) : base(initializer)
	{
	}

	public override float Score(OctScriptContext context)
	{
		Party party = context.GetValue(this.partyKey) as Party;
		if (party != null && Manager<KingdomManager>.Instance.playerKingdom != null)
		{
			foreach (Pawn pawn in party.members)
			{
				pawn.DeltaOpinionOfSubject(Manager<KingdomManager>.Instance.playerKingdom.ruler, -Mathf.Max(pawn.GetOpinionValue(Manager<KingdomManager>.Instance.playerKingdom.ruler, false) + 0.5f, 0f), (FeelingReason)"triggered wants to leave");
			}
			Pawn pawn2 = null;
			float num = float.MinValue;
			foreach (Pawn pawn3 in Manager<KingdomManager>.Instance.playerKingdom.members)
			{
				if (pawn3.importantConversations.Count <= 0 && pawn3.character.type.genus == CharacterType.Genus.Humanoid && pawn3.title.type == PawnTitleType.Noble)
				{
					// The score is the leader's opinion of the noble. When the leader has a
					// kingdom, it adds that kingdom's ruler's opinion of the noble and the noble's
					// opinion of that ruler; otherwise it adds the noble's opinion of the leader.
					float num2 = party.leader.GetOpinionValue(pawn3, true);
					if (party.leader.title.kingdom != null)
					{
						num2 += party.leader.title.kingdom.ruler.GetOpinionValue(pawn3, true);
						num2 += pawn3.GetOpinionValue(party.leader.title.kingdom.ruler, true);
					}
					else
					{
						num2 += pawn3.GetOpinionValue(party.leader, true);
					}
					if (num2 > num)
					{
						pawn2 = pawn3;
						num = num2;
					}
				}
			}
			if (pawn2 != null)
			{
				pawn2.DeltaOpinionOfSubject(pawn2.title.kingdom.ruler, -Mathf.Max(pawn2.GetOpinionValue(pawn2.title.kingdom.ruler, false) + 2f, 0f), (FeelingReason)"triggered want to leave");
				party.leader.DeltaOpinionOfSubject(pawn2, 10f, (FeelingReason)"triggered wants to leave");
				pawn2.DeltaOpinionOfSubject(party.leader, 10f, (FeelingReason)"triggered wants to leave");
				if (party.leader.title.kingdom != null)
				{
					float prestige = party.leader.title.kingdom.ruler.GetPrestige();
					float ambition = pawn2.GetAmbition();
					// Cuts Ambition to at most 25 above the leader's ruler's prestige. Ambition
					// 100 with prestige 50 loses 25, while ambition 60 loses nothing.
					pawn2.character.stats.DeltaStat("Ambition", -Mathf.Max(ambition - 25f - prestige, 0f), float.MinValue, float.MaxValue);
					pawn2.DeltaOpinionOfSubject(party.leader.title.kingdom.ruler, 10f, (FeelingReason)"triggered wants to leave");
				}
				return 1f;
			}
		}
		return 0f;
	}

	public string partyKey = "party";
}
