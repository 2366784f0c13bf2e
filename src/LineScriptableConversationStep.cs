using UnityEngine;

/// <summary>
/// Shows a fixed text line, spoken by a context speaker or given as narration. Each time SceneReady
/// runs, context variables in the text are replaced and then key bindings are inserted. Exit clears
/// the scene unless persist is set, which keeps the line visible into the following step.
/// </summary>
public class LineScriptableConversationStep : ScriptableConversationStep
{
	public string speaker = null;
	public UIScriptableConversationScene.SpeakerTitle title = UIScriptableConversationScene.SpeakerTitle.None;
	public bool narration = false;
	public bool thought = false;
	public bool name = true;
	public bool persist = false;
	public string line;

	public LineScriptableConversationStep(OctDatGlobalInitializer initializer) : base(initializer) {}

	public override void Enter(ScriptableConversationInstance instance)
	{
		base.Enter(instance);

		instance.ShowScene();
	}

	public override void SceneReady(ScriptableConversationInstance instance)
	{
		if(narration)
		{
			instance.scriptableScene.ShowNarration(instance.ReplaceVariables(line));
		}
		else
		{
			instance.scriptableScene.ShowSpeakerLine(instance.context.GetValue(speaker) as IConversationSpeaker, instance.ReplaceVariables(line), thought, name, title);
		}
	}

	public override void Exit(ScriptableConversationInstance instance)
	{
		if(!persist)
		{
			instance.ClearScene();
		}

		base.Exit(instance);
	}
}
