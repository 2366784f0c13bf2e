/*
 * Shows one line built from a grammar tree, spoken by a context speaker or given as narration.
 * Enter only opens the scene. The line is resolved in SceneReady, so it uses the context as it
 * stands once the scene is ready.
 */
using UnityEngine;
using System;

public class GrammarScriptableConversationStep : ScriptableConversationStep
{
	public string speaker = null;
	public UIScriptableConversationScene.SpeakerTitle title = UIScriptableConversationScene.SpeakerTitle.None;
	public bool narration = false;
	public bool thought = false;
	public bool name = true;
	public bool persist = false;
	public GrammarNode grammar;

	public GrammarScriptableConversationStep(OctDatGlobalInitializer initializer) : base(initializer) {}

	public override void Enter(ScriptableConversationInstance instance)
	{
		base.Enter(instance);

		instance.ShowScene();
	}

	public override void SceneReady(ScriptableConversationInstance instance)
	{
		String line = Manager<GrammarManager>.Instance.Resolve(grammar, instance.context);

		if(narration)
		{
			instance.scriptableScene.ShowNarration(line);
		}
		else
		{
			// A speaker value that is not an IConversationSpeaker is passed as null.
			instance.scriptableScene.ShowSpeakerLine(instance.context.GetValue(speaker) as IConversationSpeaker, line, thought, name, title);
		}
	}

	/// <summary>
	/// Unless persist is set, the scene is cleared here; with persist the line stays visible into
	/// the next step.
	/// </summary>
	public override void Exit(ScriptableConversationInstance instance)
	{
		if(!persist)
		{
			instance.ClearScene();
		}

		base.Exit(instance);
	}
}
