using UnityEngine;
using System;

/// <summary>
/// Pauses an ImportantConversation and hands it the step to resume from; any other conversation
/// instance simply advances.
/// </summary>
public class PauseImportantConversationScriptableConversationStep : ScriptableConversationStep
{
	public ScriptableConversationStep resumeStep;

	public PauseImportantConversationScriptableConversationStep(OctDatGlobalInitializer initializer) : base(initializer) {}

	public override void Enter(ScriptableConversationInstance instance)
	{
		base.Enter(instance);

		ImportantConversation importantConversation;
		if((importantConversation = instance as ImportantConversation) != null)
		{
			importantConversation.Pause(resumeStep);
		}
		else
		{
			instance.Progress();
		}
	}
}
