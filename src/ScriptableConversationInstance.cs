using System;
using UnityEngine;
using HutongGames.PlayMaker;
using UnityEngine.UI;

/// <summary>
/// Runs a ScriptableConversation as a chain of steps. It owns a reference to its context and frees
/// it when destroyed.
/// </summary>
public class ScriptableConversationInstance : IOctSavePostLoad
{
	///<summary>Scene used for this conversation.</summary>
	public UIScriptableConversationScene scriptableScene
	{
		get;
		protected set;
	}

	public OctScriptContext context
	{
		get;
		private set;
	}

	///<summary>Corresponding conversation.</summary>
	public ScriptableConversation conversation
	{
		get;
		private set;
	}

	/// <summary>
	/// Not saved, so after loading the scene has to become ready again before lines show.
	/// </summary>
	[OctSaveIgnoreField]
	private bool sceneReady;

	///<summary>Invoked when this conversation instance is destroyed.</summary>
	public ScriptableConversationInstanceDelegate onDestroy
	{
		get;
		private set;
	}

	///<summary>Appends a delegate to be invoked when this conversation instance is destroyed.</summary>
	public void AddOnDestroy(ScriptableConversationInstanceDelegate callback)
	{
		onDestroy += callback;
	}

	///<summary>Whether the conversation has been brought to a conclusion.</summary>
	public bool complete
	{
		get;
		private set;
	}

	///<summary>Whether the conversation is underway.</summary>
	public bool inProgress
	{
		get;
		protected set;
	}

	///<summary>Whether the conversation is in the proccess of destroying itself.</summary>
	public bool destroying
	{
		get;
		private set;
	}

	///<summary>Whether the conversation has been destroyed.</summary>
	public bool destroyed
	{
		get;
		private set;
	}

	///<summary>Current conversation step.</summary>
	[field:OctSaveIgnoreField]
	public ScriptableConversationStep step
	{
		get;
		private set;
	}

	///<summary>Display title modes.</summary>
	public enum SpeakerTitle : int
	{
		Title = 0,
		Profession = 1,
		None = 2
	}

	/// <summary>
	/// Exits the current step first, then enters the first following step whose skip condition
	/// scores zero. If the chain runs out, the conversation completes.
	/// </summary>
	public void ExecuteStep(ScriptableConversationStep step)
	{
		if(this.step != null)
		{
			this.step.Exit(this);
		}

		while(step != null)
		{
			// A non-zero score means skip. A null condition never skips.
			if((step.skipCondition != null) && (step.skipCondition.Score(context) != 0f))
			{
				step = step.nextStep;
			}
			else
			{
				break;
			}
		}
		this.step = step;

		if(step == null)
		{
			Complete();
		}
		else
		{
			step.Enter(this);
		}
	}

	///<summary>Inserts the proper gamepad and keyboard formatting for buttons.</summary>
	public string ReplaceVariables(string source)
	{
		return Manager<InputManager>.Instance.InsertKeys(context.ReplaceVars(source));
	}

	/// <summary>
	/// Takes a reference on a context it was given, which is released by Free in Destroyed.
	/// </summary>
	public ScriptableConversationInstance(OctScriptContext context, ScriptableConversation conversation)
	{
		this.context = context;
		context.Reference();

		this.conversation = conversation;
	}

	/// <summary>
	/// Builds a new context. pawn and ruler must not be null, since their titles are read. The
	/// party is optional.
	/// </summary>
	public ScriptableConversationInstance(Pawn pawn, Pawn ruler, Party party, ScriptableConversation conversation)
	{
		context = OctScriptContext.AllocateContext();
		context.SetValue("pawn", pawn);
		if(pawn.title.kingdom != null)
		{
			context.SetValue("pawn.kingdom", pawn.title.kingdom);
			context.SetValue("pawn.ruler", pawn.title.kingdom.ruler);
		}
		if(party != null)
		{
			context.SetValue("party", party);
			if((party.leader != null) && (party.leader.title.kingdom != null))
			{
				context.SetValue("party.kingdom", party.leader.title.kingdom);
			}
		}
		context.SetValue("ruler", ruler);
		context.SetValue("ruler.kingdom", ruler.title.kingdom);

		this.conversation = conversation;
	}

	public ScriptableConversationInstance(OctSaveInitializer initializer) {}

	public void PostLoad()
	{
		// A conversation saved mid-way starts over from the first step, because the current step
		// is not saved.
		if(!destroyed && inProgress)
		{
			Begin();
		}
	}

	///<summary>Produces the caption.</summary>
	public string GetCaption()
	{
		return ReplaceVariables(conversation.caption);
	}

	///<summary>Starts the conversation.</summary>
	public virtual void Begin()
	{
		// The operations run before the first step is entered, so their effects are in place
		// while it runs.
		inProgress = true;

		foreach(OctScriptOperation op in conversation.operations)
		{
			if(op != null)
			{
				op.Execute(context);
			}
		}

		ExecuteStep(conversation.steps);

		if(conversation.diorama != null)
		{
			// Diorama conversations need a scene even if no step showed one, so the FSM gets its
			// Scene object.
			if(scriptableScene == null)
			{
				ShowScene();
			}

			scriptableScene.SetHideGameUI(false);

			DioramaBooth.Instance.BeginDiorama(conversation.diorama, context);
			if(DioramaBooth.Instance.dioramaFSM)
			{
				FsmGameObject scene;
				if((scene = DioramaBooth.Instance.dioramaFSM.FsmVariables.GetFsmGameObject("Scene")) != null)
				{
					scene.Value = scriptableScene.gameObject;
				}
			}
		}
	}

	///<summary>Shows the UI scene.</summary>
	public void ShowScene()
	{
		if(scriptableScene == null)
		{
			// The first call pushes the scene and fades the background in from clear over 0.25
			// seconds. Steps are told only after that fade ends.
			scriptableScene = Manager<UIManager>.Instance.PushScene<UIScriptableConversationScene>();
			scriptableScene.SetInstance(this);
			scriptableScene.SetBackgroundColor(Color.clear);
			scriptableScene.anims.AnimateColor(scriptableScene.anims.End(), scriptableScene.anims.End() + 0.25f, scriptableScene.SetBackgroundColor, Color.clear, conversation.backgroundColor, EasingFunction.Ease.EaseInCubic);
			scriptableScene.anims.AnimateAction(scriptableScene.anims.End(), SceneReady);
		}
		else if(sceneReady)
		{
			SceneReady();
		}
	}

	///<summary>Leaves the scene in a state of no choice.</summary>
	public void ClearScene()
	{
		if(scriptableScene != null)
		{
			scriptableScene.None();
		}
	}

	///<summary>Invoked after the scene has appeared on screen.</summary>
	private void SceneReady()
	{
		// Animation callbacks can fire after teardown has begun. This guard ignores them.
		if(!destroying)
		{
			sceneReady = true;
			if(step != null)
			{
				step.SceneReady(this);
			}
		}
	}

	///<summary>Number of choices.</summary>
	public int GetOptionCount()
	{
		return (step != null) ? step.GetOptionCount(this) : 0;
	}

	///<summary>Gets the caption for a particular choice.</summary>
	public string GetOptionCaption(int entry)
	{
		return (step != null) ? step.GetOptionCaption(this, entry) : null;
	}

	///<summary>Whether to filter out a particular choice.</summary>
	public bool OptionFiltered(int entry)
	{
		// With no step, every option counts as filtered.
		return (step != null) ? step.OptionFiltered(this, entry) : true;
	}

	///<summary>Takes a choice.</summary>
	public void OptionChosen(int entry)
	{
		if(step != null)
		{
			step.OptionChosen(this, entry);
		}
	}

	///<summary>Presents a tooltip on the UI for a choice.</summary>
	public void OptionTooltip(UIWindowBehavior popup, int entry)
	{
		if(step != null)
		{
			step.OptionTooltip(this, popup, entry);
		}
	}

	///<summary>Calls the dependent step to check if it's time to move on to the next step.</summary>
	public void Tick()
	{
		if(step != null)
		{
			step.Tick(this);
		}
	}

	///<summary>Progresses to the next step.</summary>
	public void Progress()
	{
		if(step != null)
		{
			ExecuteStep(step.nextStep);
		}
	}

	///<summary>Marks a conversation as resolved, destroying it.</summary>
	public virtual void Complete()
	{
		step = null;
		inProgress = false;
		complete = true;

		Destroy();
	}

	/// <summary>
	/// Calls onDestroy before anything is torn down, so listeners still see the context and scene.
	/// </summary>
	protected virtual void Destroyed()
	{
		if(onDestroy != null)
		{
			onDestroy(this);
		}

		step = null;
		inProgress = false;
		if(scriptableScene != null)
		{
			sceneReady = false;
			scriptableScene.Close();
			scriptableScene = null;
		}
		if(conversation.diorama != null)
		{
			// Ends the diorama only if the one playing is this conversation's, to avoid stopping a
			// diorama some other conversation started.
			if((DioramaBooth.Instance.dioramaBeh != null) && (DioramaBooth.Instance.dioramaBeh.diorama == conversation.diorama))
			{
				DioramaBooth.Instance.EndDiorama();
			}
		}
		if(context != null)
		{
			context.Free();
			context = null;
		}
		if(Manager<ConversationManager>.Instance.scriptableInstance == this)
		{
			Manager<ConversationManager>.Instance.ScriptableConversationEnded();
		}
		destroyed = true;
	}

	///<summary>Destroys this conversation instance.</summary>
	public void Destroy()
	{
		// Guards against running teardown twice, for example if an onDestroy callback calls
		// Destroy again.
		if(destroying)
		{
			return;
		}
		destroying = true;

		Destroyed();
	}
}
