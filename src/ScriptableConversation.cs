using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;
using UnityEngine.UI;

/// <summary>
/// Data for one conversation. Creating one registers it with the ConversationManager, except when
/// building defaults.
/// </summary>
public class ScriptableConversation : OctDatGlobal
{
	public ScriptableConversationStep steps;	///<summary>Top-level step for the conversation.</summary>
	public ScriptableConversationStep onTimeout;	///<summary>Step to execute if the conversation times out before being played.</summary>
	public List<OctScriptCondition> conditions = new List<OctScriptCondition>();	///<summary>Conditions of instantiation.</summary>
	public List<OctScriptOperation> operations = new List<OctScriptOperation>();	///<summary>Operations on instantiation.</summary>

	///<summary>Displayed caption.</summary>
	public string caption
	{
		get;
		private set;
	}

	public bool importantOnly
	{
		get;
		private set;
	}

	///<summary>Color to fill the conversation background, defaults to black at 97.5% opacity.</summary>
	public Color backgroundColor
	{
		get;
		private set;
	} = Color.black.WithAlpha(0.975f);

	///<summary>Diorama to play while the conversation is in progress.</summary>
	public Diorama diorama
	{
		get;
		private set;
	}

	public ScriptableConversation(OctDatGlobalInitializer initializer) : base(initializer)
	{
		if(!initializer.forDefaults)
		{
			Manager<ConversationManager>.Instance.AddScriptableConversation(this);
		}
	}

	///<summary>Scores a conversation based on its context.</summary>
	public float Score(OctScriptContext context)
	{
		// The product of all condition scores. Any zero makes the whole score zero. With no
		// conditions the score is 1.
		float prod = 1f;
		for(int conditionsit = 0 ; conditionsit < conditions.Count ; conditionsit++)
		{
			prod *= conditions[conditionsit].Score(context);
		}
		return prod;
	}
}
