/*
 * Finds the pair of nobles in the player's kingdom, neither with a complaint moment, where one
 * holds the lowest opinion of the other. It then pulls that one-way opinion down to -1. Both
 * directions of every pair are compared, so pawn ends as the holder of the worst view and pawn2 as
 * its target. It scores 1 whenever a pair exists, even if no change is needed, and traces a
 * failure and scores 0 otherwise.
 */
using UnityEngine;

public class CreateConflictOctScriptCondition : OctScriptCondition
{
	public CreateConflictOctScriptCondition(OctDatGlobalInitializer initializer) : base(initializer)
	{
	}

	public override float Score(OctScriptContext context)
	{
		Pawn pawn = null;
		Pawn pawn2 = null;
		float num = float.MaxValue;
		bool hasComplaint = false;
		foreach (Pawn pawn3 in Manager<KingdomManager>.Instance.playerKingdom.members)
		{
			if (pawn3.title.type == PawnTitleType.Noble)
			{
				// hasComplaint is shared by both closures, so it must be reset before each visit
				// or an earlier pawn's complaint would leak over.
				hasComplaint = false;
				pawn3.character.VisitMoments(delegate(Moment moment)
				{
					if (moment is ComplaintMoment)
					{
						hasComplaint = true;
					}
				});
				if (!hasComplaint)
				{
					foreach (Pawn pawn4 in Manager<KingdomManager>.Instance.playerKingdom.members)
					{
						if (pawn4.title.type == PawnTitleType.Noble && pawn4 != pawn3)
						{
							hasComplaint = false;
							pawn4.character.VisitMoments(delegate(Moment moment)
							{
								if (moment is ComplaintMoment)
								{
									hasComplaint = true;
								}
							});
							if (!hasComplaint)
							{
								if (pawn3.GetOpinionValue(pawn4, true) < num)
								{
									pawn = pawn3;
									pawn2 = pawn4;
									num = pawn3.GetOpinionValue(pawn4, true);
								}
								if (pawn4.GetOpinionValue(pawn3, true) < num)
								{
									pawn = pawn4;
									pawn2 = pawn3;
									num = pawn4.GetOpinionValue(pawn3, true);
								}
							}
						}
					}
				}
			}
		}
		if (pawn != null && pawn2 != null)
		{
			float num2 = Feeling.ValueToRaw(num);
			float num3 = Feeling.ValueToRaw(-1f);
			// The opinion is lowered only by the raw gap down to -1, so an opinion already at or
			// below -1 is left as it is.
			if (num3 < num2)
			{
				pawn.DeltaOpinionOfSubject(pawn2, num3 - num2, (FeelingReason)"conflict!");
			}
			return 1f;
		}
		OctScript.MaybeTrace("Failed To Create Conflict", this);
		return 0f;
	}
}
