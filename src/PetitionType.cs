/*
 * Data definition of a petition kind, holding conditions, castings, operation lists, steps and
 * tags. Each non-default instance registers itself with the PetitionManager when constructed. The
 * manager then uses ScoreDraw to weigh it in random draws and ScoreProc to decide whether a cast
 * petition proceeds.
 */
using System.Collections.Generic;

public class PetitionType : OctDatGlobal
{
	public string name { get; private set; }

	public float priority { get; private set; }

	public ScriptableConversation conversation;

	public List<string> tags { get; private set; } = new List<string>();

	public List<PetitionStep> steps = new List<PetitionStep>();

	public PetitionType(OctDatGlobalInitializer initializer) : base(initializer)
	{
		// Instances built for defaults stay out of the manager's type list, so they are never
		// drawn.
		if (!initializer.forDefaults)
		{
			Manager<PetitionManager>.Instance.AddType(this);
		}
	}

	List<OctScriptCondition> drawConditions = new List<OctScriptCondition>();

	public List<PetitionCasting> castings = new List<PetitionCasting>();

	List<OctScriptCondition> procConditions = new List<OctScriptCondition>();

	public List<OctScriptOperation> procOperations = new List<OctScriptOperation>();

	public List<OctScriptOperation> completeOperations = new List<OctScriptOperation>();

	public List<OctScriptOperation> procFailedOperations = new List<OctScriptOperation>();

	public float ScoreDraw(OctScriptContext context)
	{
		// A type with no draw conditions scores 0 and is never drawn randomly, though it can still
		// be queued or triggered. ScoreProc instead treats an empty list as 1.
		if (drawConditions.Count == 0)
		{
			return 0f;
		}
		var score = 1f;
		foreach (OctScriptCondition condition in drawConditions)
		{
			// Scores multiply. For example, 1 then 0.5 then 2 gives 1. The loop stops at the first
			// factor that brings the product to 0 or below, so later conditions are not evaluated.
			score *= condition.Score(context);
			if (score <= 0f)
			{
				return 0f;
			}
		}
		return score;
	}

	public float ScoreProc(OctScriptContext context)
	{
		var score = 1f;
		foreach (OctScriptCondition condition in procConditions)
		{
			score *= condition.Score(context);
			if (score <= 0f)
			{
				return 0f;
			}
		}
		return score;
	}
}
