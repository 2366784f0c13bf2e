/*
 * Scores whether a complaint should start. Over pairs of nobles in the player kingdom where one
 * dislikes the other, it picks one pair at random, weighted by that dislike, and writes the pair
 * to the context as complainer and complainee. The return value is the chosen pair's weight, or 0
 * if no pair qualifies.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

public class ComplaintMomentOctScriptCondition : OctScriptCondition
{
	public ComplaintMomentOctScriptCondition(OctDatGlobalInitializer initializer) : base(initializer)
	{
	}

	public override float Score(OctScriptContext context)
	{
		float chosenChance = 0f;
		float totalChance = 0f;
		bool hasComplaint = false;
		if (Manager<KingdomManager>.Instance.playerKingdom != null) {
			Manager<KingdomManager>.Instance.playerKingdom.VisitMembers(delegate(Pawn pawn) {
				if (pawn == Manager<KingdomManager>.Instance.playerKingdom.ruler) {
					return;
				}
				// A complainer is any member ranked Noble or higher who is not the ruler and is
				// not already in a ComplaintMoment. The same test is applied to complainees.
				if (pawn.title.type < PawnTitleType.Noble) {
					return;
				}
				// hasComplaint is shared by both loops, so it is reset before each check.
				hasComplaint = false;
				pawn.character.VisitMoments(delegate(Moment moment) {
					if (moment is ComplaintMoment) {
						hasComplaint = true;
					}
				});
				if (hasComplaint) {
					return;
				}
				Manager<KingdomManager>.Instance.playerKingdom.VisitMembers(delegate(Pawn other) {
					if (other == pawn.title.kingdom.ruler) {
						return;
					}
					if (other == pawn) {
						return;
					}
					if (other.title.type < PawnTitleType.Noble) {
						return;
					}
					hasComplaint = false;
					other.character.VisitMoments(delegate(Moment moment) {
						if (moment is ComplaintMoment) {
							hasComplaint = true;
						}
					});
					if (hasComplaint) {
						return;
					}
					float opinInfo = pawn.GetOpinionValue(other);
					if (Opinion.ToStrength(opinInfo) == Opinion.Strength.Dislikes) {
						// The weight is how far the opinion of the other falls below zero, minus
						// any positive opinion of the ruler. For example, -30 toward the other and
						// 10 toward the ruler gives 20. Liking the ruler as much as disliking the
						// other gives 0 or less, and the pair is skipped.
						float chance = -Mathf.Max(pawn.GetOpinionValue(pawn.title.kingdom.ruler), 0f) - opinInfo;
						if (chance > 0f) {
							totalChance += chance;
							// A later pair replaces the current one with probability
							// chance/totalChance, so each pair is picked in proportion to its
							// weight.
							if (UnityEngine.Random.value*totalChance < chance) {
								chosenChance = chance;
								context.SetValue("complainer", pawn);
								context.SetValue("complainee", other);
							}
						}
					}
				});
			});
		}
		return chosenChance;
	}
}
