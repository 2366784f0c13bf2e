using UnityEngine;

/// <summary>
/// The base step does nothing and offers no options. Subclasses must call Progress or otherwise
/// advance, or the conversation stalls.
/// </summary>
public class ScriptableConversationStep : OctDatGlobal
{
	///<summary>Condition to enter when.</summary>
	public OctScriptCondition skipCondition
	{
		get;
		private set;
	}

	///<summary>Next step to execute.</summary>
	public ScriptableConversationStep nextStep
	{
		get;
		private set;
	}

	public ScriptableConversationStep(OctDatGlobalInitializer initializer) : base(initializer) {}

	///<summary>Invoked when a conversation enters this step.</summary>
	public virtual void Enter(ScriptableConversationInstance instance) {}

	///<summary>Invoked when a conversation ticks in this state.</summary>
	public virtual void Tick(ScriptableConversationInstance instance) {}

	///<summary>Invoked when a conversation exits this state.</summary>
	public virtual void Exit(ScriptableConversationInstance instance) {}

	///<summary>Invoked when this instance's scene is ready to display a conversation.</summary>
	public virtual void SceneReady(ScriptableConversationInstance instance) {}

	///<summary>Gets the number of choices available.</summary>
	public virtual int GetOptionCount(ScriptableConversationInstance instance)
	{
		return 0;
	}

	///<summary>Gets the caption for a particular choice.</summary>
	public virtual string GetOptionCaption(ScriptableConversationInstance instance, int entry)
	{
		return null;
	}

	///<summary>Whether to filter out a particular choice.</summary>
	public virtual bool OptionFiltered(ScriptableConversationInstance instance, int entry)
	{
		// By default every option counts as filtered, so steps without options show none.
		return true;
	}

	///<summary>Takes a choice.</summary>
	public virtual void OptionChosen(ScriptableConversationInstance instance, int entry) {}

	///<summary>Presents a tooltip on the UI for a choice.</summary>
	public virtual void OptionTooltip(ScriptableConversationInstance instance, UIWindowBehavior popup, int entry) {}
}
