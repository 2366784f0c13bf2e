/*
 * A data-defined principle for pawns. Score measures how well a script context fits. Apply and
 * Remove run each of its effects on a pawn. Every instance not built for defaults registers with
 * PawnManager.
 */
using System.Collections.Generic;

public class PawnPrincipleDefinition : OctDatGlobal
{
	public PawnPrincipleDefinition(OctDatGlobalInitializer initializer) : base(initializer)
	{
		if (!initializer.forDefaults)
		{
			Manager<PawnManager>.Instance.AddPawnPrinciple(this);
		}
	}

	/// <summary>
	/// Multiplies the condition scores together. With no criteria the score is 1. Scores 0.5 and
	/// 0.4 give 0.2. The loop stops once the product reaches zero or below, so later conditions are
	/// not scored.
	/// </summary>
	public float Score(OctScriptContext context)
	{
		float result = 1f;
		foreach (OctScriptCondition octScriptCondition in this.criteria)
		{
			result *= octScriptCondition.Score(context);
			if (result <= 0f)
			{
				break;
			}
		}
		return result;
	}

	public void Apply(Pawn pawn)
	{
		foreach (PawnPrincipleEffect pawnPrincipleEffect in this.effects)
		{
			pawnPrincipleEffect.Apply(pawn);
		}
	}

	public void Remove(Pawn pawn)
	{
		foreach (PawnPrincipleEffect pawnPrincipleEffect in this.effects)
		{
			pawnPrincipleEffect.Remove(pawn);
		}
	}

	public string name;
	public string globalTag;
	public List<string> slots;
	public List<OctScriptCondition> criteria = new List<OctScriptCondition>();
	public List<PawnPrincipleEffect> effects = new List<PawnPrincipleEffect>();
}
