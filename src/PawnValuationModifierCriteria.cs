/*
 * A data-defined rule that pairs a valuation type with a reason and a modifier. Score rates a
 * script context against the rule's conditions. Every instance not built for defaults registers
 * with PawnManager.
 */
using System.Collections.Generic;

public class PawnValuationModifierCriteria : OctDatGlobal
{
	public PawnValuationModifierCriteria(OctDatGlobalInitializer initializer) : base(initializer)
	{
		if (!initializer.forDefaults)
		{
			Manager<PawnManager>.Instance.AddModifierCriteria(this);
		}
	}

	public float Score(OctScriptContext context)
	{
		// The result is the product of all condition scores, with no early stop. With no
		// conditions it is 1.
		float num = 1f;
		foreach (OctScriptCondition octScriptCondition in this.conditions)
		{
			num *= octScriptCondition.Score(context);
		}
		return num;
	}

	public PawnValuationType valuationType { get; private set; }

	public PawnValuationReason reason { get; private set; }

	public List<OctScriptCondition> conditions = new List<OctScriptCondition>();

	public float modifier = 1f;
}
