using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// An option in a choice step. Its target step is either fixed or looked up by key at runtime.
/// </summary>
public class ScriptableConversationChoice : OctDatGlobal
{
	///<summary>Caption for this choice.</summary>
	public string caption
	{
		get;
		private set;
	}

	///<summary>Reference to the step if it's constant, otherwise null.</summary>
	private ScriptableConversationStep step;

	///<summary>Reference to the step if it's supposed to be resolved at runtime, otherwise null.</summary>
	private string stepKey;

	///<summary>Resolves the step for this choice.</summary>
	public ScriptableConversationStep ResolveStep(OctScriptContext context)
	{
		// A fixed step takes priority over stepKey. A key that does not resolve to a step gives
		// null.
		if(step != null)
		{
			return step;
		}
		else if(stepKey != null)
		{
			ScriptableConversationStep stepValue;
			if((stepValue = context.GetValue(stepKey) as ScriptableConversationStep) != null)
			{
				return stepValue;
			}
		}

		return null;
	}

	public ReactionProvider reactionProvider
	{
		get;
		private set;
	}

	public List<string> reactorKeys
	{
		get;
		private set;
	}

	///<summary>Conditions on this choice.</summary>
	private List<OctScriptCondition> conditions = new List<OctScriptCondition>();

	public ScriptableConversationChoice(OctDatGlobalInitializer initializer) : base(initializer) {}

	///<summary>Scores this choice.</summary>
	public float Score(OctScriptContext context)
	{
		// As in ScriptableConversation, the product of the scores, so any zero hides the choice.
		// With no conditions the score is 1.
		float prod = 1f;
		for(int conditionsit = 0 ; conditionsit < conditions.Count ; conditionsit++)
		{
			prod *= conditions[conditionsit].Score(context);
		}
		return prod;
	}
}
