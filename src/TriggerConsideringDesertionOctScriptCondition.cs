/*
 * Picks the noble humanoid of the player's kingdom who has no important conversations and likes
 * their ruler least, then lowers that opinion. It scores 1 when someone is chosen. With no player
 * kingdom or no candidate, it scores 0.
 */
using System;
using UnityEngine;

public class TriggerConsideringDesertionOctScriptCondition : OctScriptCondition
{
	public TriggerConsideringDesertionOctScriptCondition(OctDatGlobalInitializer initializer) : base(initializer)
	{
	}

	public override float Score(OctScriptContext context)
	{
		if (Manager<KingdomManager>.Instance.playerKingdom != null)
		{
			Pawn pawn = null;
			float num = float.MinValue;
			foreach (Pawn pawn2 in Manager<KingdomManager>.Instance.playerKingdom.members)
			{
				if (pawn2.importantConversations.Count <= 0 && pawn2.character.type.genus == CharacterType.Genus.Humanoid && pawn2.title.type == PawnTitleType.Noble)
				{
					float num2 = -pawn2.GetOpinionValue(pawn2.title.kingdom.ruler, false);
					if (num2 > num)
					{
						pawn = pawn2;
						num = num2;
					}
				}
			}
			if (pawn != null)
			{
				// The drop is the raw form of the opinion plus 1, and a negative raw result means
				// no change. For example, an opinion of 0.2 is lowered by ValueToRaw(1.2).
				pawn.DeltaOpinionOfSubject(pawn.title.kingdom.ruler, -Mathf.Max(Feeling.ValueToRaw(pawn.GetOpinionValue(pawn.title.kingdom.ruler, false) + 1f), 0f), (FeelingReason)"triggered considering desertion");
				return 1f;
			}
		}
		return 0f;
	}
}
