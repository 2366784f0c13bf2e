using UnityEngine;
using System;
using System.Collections.Generic;

/// <summary>
/// Shows one line picked at random from a list, as narration or from a context speaker. Enter
/// advances at once when the list is empty or the skip roll succeeds; otherwise it opens the scene,
/// and the pick happens in SceneReady. Exit clears the scene unless persist is set.
/// </summary>
public class RandomLineScriptableConversationStep : ScriptableConversationStep
{
	public string speaker = null;
	public UIScriptableConversationScene.SpeakerTitle title = UIScriptableConversationScene.SpeakerTitle.None;
	public bool narration = false;
	public bool thought = false;
	public bool name = true;
	public bool persist = false;
	public List<string> lines = new List<string>();	///<summary>List of lines to be chosen from.</summary>
	public bool preferUnique = true;	///<summary>Whether to attempt to prevent the same line from being repeated.</summary>
	public float skipChance;	///<summary>Chance to skip this step.</summary>

	public RandomLineScriptableConversationStep(OctDatGlobalInitializer initializer) : base(initializer) {}

	public override void Enter(ScriptableConversationInstance instance)
	{
		base.Enter(instance);

		if(lines.Count > 0)
		{
			if(skipChance > 0f)
			{
				// Random.value lies in [0, 1] inclusive, so a skipChance of 0.25 skips about one
				// time in four and a value of 1 or more always skips. With 0, no roll is made.
				if(UnityEngine.Random.value <= skipChance)
				{
					instance.Progress();
					return;
				}
			}

			instance.ShowScene();
		}
		else
		{
			instance.Progress();
		}
	}

	public override void SceneReady(ScriptableConversationInstance instance)
	{
		String line;
		if(preferUnique)
		{
			line = Manager<ConversationManager>.Instance.PickUniqueLine(lines);
		}
		else
		{
			// The int overload of Random.Range leaves out its maximum, so indices run from 0 to
			// Count - 1.
			line = lines[UnityEngine.Random.Range(0, lines.Count)];
		}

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
