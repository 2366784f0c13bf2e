using UnityEngine;
using System;

/// <summary>
/// Has a speaker voice an opinion about a subject to a listener, with all three read from the
/// context by key. Enter opens the scene only when the speaker holds an opinion that carries
/// information about the subject; otherwise it advances at once and skips the line. SceneReady
/// repeats the same checks before building the lines and shows nothing if any check fails by then.
/// </summary>
public class OpinionLineScriptableConversationStep : ScriptableConversationStep
{
	public string speaker = null;
	public string listener = null;
	public UIScriptableConversationScene.SpeakerTitle title = UIScriptableConversationScene.SpeakerTitle.None;
	public string subjectKey;
	public bool narration = false;
	public bool thought = false;
	public bool name = true;
	public bool persist = false;
	/// <summary>
	/// When set, it is placed in the context under a fixed key only while the lines are built.
	/// </summary>
	public OctScriptCondition skipReasonCondition;

	public OpinionLineScriptableConversationStep(OctDatGlobalInitializer initializer) : base(initializer) {}

	public override void Enter(ScriptableConversationInstance instance)
	{
		base.Enter(instance);

		Pawn speakerPawn;
		if((speakerPawn = instance.context.GetValue(speaker) as Pawn) != null)
		{
			Pawn listenerPawn;
			if((listenerPawn = instance.context.GetValue(listener) as Pawn) != null)
			{
				ISubject subject;
				if((subject = instance.context.GetValue(subjectKey) as ISubject) != null)
				{
					Opinion opinion = speakerPawn.GetOpinion(subject);
					if((opinion != null) && (opinion.information != null))
					{
						// The method returns without calling Progress, so the step stays active
						// while the line is shown.
						instance.ShowScene();
						return;
					}
				}
			}
		}

		instance.Progress();
	}

	public override void SceneReady(ScriptableConversationInstance instance)
	{
		Pawn speakerPawn;
		if((speakerPawn = instance.context.GetValue(speaker) as Pawn) != null)
		{
			Pawn listenerPawn;
			if((listenerPawn = instance.context.GetValue(listener) as Pawn) != null)
			{
				ISubject subject;
				if((subject = instance.context.GetValue(subjectKey) as ISubject) != null)
				{
					Opinion opinion = speakerPawn.GetOpinion(subject);
					if((opinion != null) && (opinion.information != null))
					{
						if(skipReasonCondition != null)
						{
							// The condition is set before GetLines so that call can read it, and
							// removed afterward so later steps do not see it.
							instance.context.SetValue("information.skipreason.condition", skipReasonCondition);
						}

						if(narration)
						{
							// Narration shows no speaker, but the lines are still built with the
							// speaker and listener.
							instance.scriptableScene.ShowNarration(opinion.information.GetLines(speakerPawn, listenerPawn, instance.context));
						}
						else
						{
							instance.scriptableScene.ShowSpeakerLine(speakerPawn, opinion.information.GetLines(speakerPawn, listenerPawn, instance.context), thought, name, title);
						}

						if(skipReasonCondition != null)
						{
							instance.context.RemoveValue("information.skipreason.condition");
						}
					}
				}
			}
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
