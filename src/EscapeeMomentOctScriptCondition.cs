/*
 * Scores an escapee moment. Among kingdoms other than the player's that are not at war with it, it
 * picks a noble inclined to defect to the player's ruler, or failing that a kingdom. Both results
 * are written to the context, and the score is 1 if either was found, otherwise 0.
 */
using System;
using UnityEngine;
using UnityEngine.SceneManagement;

public class EscapeeMomentOctScriptCondition : OctScriptCondition
{
	public EscapeeMomentOctScriptCondition(OctDatGlobalInitializer initializer) : base(initializer)
	{
	}

	public override float Score(OctScriptContext context)
	{
		Pawn ruler = Manager<KingdomManager>.Instance.playerKingdom.ruler;
		if (ruler == null) {
			return 0f;
		}
		Pawn escapee = null;
		Kingdom pursuingKingdom = null;
		float kingdomChance = 0f;
		float commonerChance = 0f;
		foreach (Kingdom other in Manager<KingdomManager>.Instance.kingdoms) {
			if (!Manager<KingdomManager>.Instance.IsPlayerKingdom(other) && !other.AtWar(Manager<KingdomManager>.Instance.playerKingdom)) {
				// Each kingdom weighs its member count minus one, so larger kingdoms are likelier
				// picks.
				float chance = other.members.Count-1;
				foreach (Pawn pawn in other.members) {
					if (pawn.title.type == PawnTitleType.Noble) {
						// A candidate must be a noble whose ambition is at most 25 above the
						// player ruler's prestige, who at least Likes that ruler, and who at most
						// Likes their own ruler.
						if (ruler.GetPrestige() >= pawn.GetAmbition()-25) {
							if (pawn.GetOpinionStrength(ruler) >= Opinion.Strength.Likes) {
								if (pawn.GetOpinionStrength(other.ruler) <= Opinion.Strength.Likes) {
									commonerChance += chance;
									// A later candidate replaces the current one with probability
									// chance/commonerChance.
									if (UnityEngine.Random.value*commonerChance <= chance) {
										pursuingKingdom = other;
										escapee = pawn;
									}
								}
							}
						}
					}
				}
				// Kingdoms are sampled only until an escapee is found. After that, pursuingKingdom
				// changes only together with a new escapee.
				if (escapee == null) {
					kingdomChance += chance;
					if (UnityEngine.Random.value*kingdomChance <= chance) {
						pursuingKingdom = other;
					}
				}
			}
		}
		context.SetValue("pursuingKingdom", pursuingKingdom);
		context.SetValue("escapee", escapee);
		if (escapee != null) {
			return 1f;
		} else if (pursuingKingdom != null) {
			return 1f;
		} else {
			return 0f;
		}
	}
}
