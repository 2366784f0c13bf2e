using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// Shows a prompt with a list of choices and branches the conversation on the pick. Enter opens the
/// scene and SceneReady shows the prompt. The instance forwards option count, caption, filter,
/// tooltip and choice calls here, and each indexes into options directly.
/// </summary>
public class PlayerChoiceScriptableConversationStep : ScriptableConversationStep
{
	public string prompt;	///<summary>A line to be displayed over the list of choices.</summary>
	public List<ScriptableConversationChoice> options = new List<ScriptableConversationChoice>();	///<summary>Selectable options.</summary>
	public string properties;	///<summary>Domino properties of the scene.</summary>
	public bool portraits;	///<summary>Whether to show portraits in the scene.</summary>
	public bool visitors;	///<summary>Whether to show visitors in the scene.</summary>

	public PlayerChoiceScriptableConversationStep(OctDatGlobalInitializer initializer) : base(initializer) {}

	public override void Enter(ScriptableConversationInstance instance)
	{
		base.Enter(instance);

		instance.ShowScene();
	}

	public override void SceneReady(ScriptableConversationInstance instance)
	{
		instance.scriptableScene.ShowChoices(instance.ReplaceVariables(prompt), portraits, visitors, properties);
	}

	/// <summary>
	/// The scene is cleared every time, because this step has no persist option.
	/// </summary>
	public override void Exit(ScriptableConversationInstance instance)
	{
		instance.ClearScene();
		base.Exit(instance);
	}

	public override int GetOptionCount(ScriptableConversationInstance instance)
	{
		return options.Count;
	}

	public override string GetOptionCaption(ScriptableConversationInstance instance, int entry)
	{
		return instance.ReplaceVariables(options[entry].caption);
	}

	/// <summary>
	/// An option's score is the product of its conditions, so any single condition scoring 0 hides
	/// it.
	/// </summary>
	public override bool OptionFiltered(ScriptableConversationInstance instance, int entry)
	{
		ScriptableConversationChoice option = options[entry];
		return option.Score(instance.context) == 0f;
	}

	public override void OptionChosen(ScriptableConversationInstance instance, int entry)
	{
		// Goes to the resolved step instead of nextStep. If that step resolves to null,
		// ExecuteStep completes the conversation, and ExecuteStep first exits this step, which
		// clears the scene.
		ScriptableConversationChoice option = options[entry];
		instance.ExecuteStep(option.ResolveStep(instance.context));
	}

	public override void OptionTooltip(ScriptableConversationInstance instance, UIWindowBehavior popup, int entry)
	{
		base.OptionTooltip(instance, popup, entry);

		ScriptableConversationChoice option = options[entry];
		if(option.reactionProvider != null)
		{
			// With reactor keys, reactions are bucketed only for those keys; otherwise the
			// provider is bucketed without them.
			if(option.reactorKeys != null)
			{
				ReactionTooltipWindowContents.BucketReactions(option.reactionProvider, instance.context, option.reactorKeys);
				popup.InstanceContents<ReactionTooltipWindowContents>();
			}
			else
			{
				ReactionTooltipWindowContents.BucketReactions(option.reactionProvider, instance.context);
				popup.InstanceContents<ReactionTooltipWindowContents>();
			}
		}
	}
}
