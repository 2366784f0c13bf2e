
/// <summary>
/// Runs one petition through its type's ordered steps. The constructor holds a reference on the
/// script context, starts step 0 and registers itself with PetitionManager. Tick re-runs recast
/// castings and moves on when the current step reports complete. After the last step the completion
/// operations run, and Destroy clears the manager's petition and frees the context, guarded against
/// re-entry by destroying. The conversation properties are cleared by their own destroy callbacks,
/// and a step of -1 means no step is active.
/// </summary>
public class Petition {

	public PetitionType type {
		get; private set;
	}

	public OctScriptContext context {
		get; private set;
	}

	public ScriptableConversationInstance conversation {
		get; private set;
	}

	public void BeginConversation(ScriptableConversation conversation) {
		this.conversation = new ScriptableConversationInstance(context, conversation);
		this.conversation.AddOnDestroy(ConversationDestroyed);
		Manager<ConversationManager>.Instance.QueueScriptableConversation(this.conversation);
	}

	private void ConversationDestroyed(ScriptableConversationInstance conversation) {
		this.conversation = null;
	}

	public ImportantConversation importantConversation {
		get; private set;
	}
	
	public void BeginImportantConversation(ScriptableConversation conversation, string pawnKey, string rulerKey, string partyKey, string caption, float timeout = 0f) {
		this.importantConversation = new ImportantConversation(context, conversation, pawnKey, rulerKey, partyKey, caption, timeout);
		this.importantConversation.AddOnDestroy(ImportantConversationDestroyed);
		Manager<ConversationManager>.Instance.QueueScriptableConversation(this.importantConversation);
	}

	private void ImportantConversationDestroyed(ScriptableConversationInstance conversation) {
		this.importantConversation = null;
	}

	public Tutorial tutorial {
		get; private set;
	}

	public void TryBeginTutorial(TutorialDefinition definition) {
		tutorial = Manager<TutorialManager>.Instance.TryBeginTutorial(definition, context);
	}

	public void ClearTutorial() {
		tutorial = null;
	}

	public bool destroying {
		get; private set;
	}

	public bool destroyed {
		get; private set;
	}

	public int step {
		get; private set;
	} = -1;

	public Petition(
		PetitionType type,
		OctScriptContext context
	) {
		this.type = type;
		this.context = context;
		context.Reference();

		NextStep();

		Manager<PetitionManager>.Instance.AddHeardType(type);
		Manager<PetitionManager>.Instance.SetPetition(this);

		foreach (string tag in type.tags) {
			Manager<PetitionManager>.Instance.UpdateLastHeardByTag(tag);
		}
	}

	public Petition(
		OctSaveInitializer initializer
	) {
	}

	protected virtual void Destroyed() {
		Manager<PetitionManager>.Instance.SetPetition(null);

		if (step != -1) {
			EndStep();
		}
		if (context != null) {
			context.Free();
			context = null;
		}

		destroyed = true;
	}

	public void Destroy() {
		if (destroying) {
			return;
		}
		destroying = true;
		Destroyed();
	}

	private void NextStep() {
		if (step != -1) {
			EndStep();
		}
		if(++step < type.steps.Count) {
			BeginStep();
		} else {
			step = -1;
			foreach (OctScriptOperation operation in type.completeOperations) {
				if (operation != null) {
					operation.Execute(context);
				}
			}
			Destroy();
		}
	}

	private void BeginStep() {
		type.steps[step].Begin(this);
	}

	private void EndStep() {
		type.steps[step].End(this);
	}

	public void Tick(float dt) {
		foreach (PetitionCasting casting in type.castings) {
			if (casting.recast) {
				casting.Cast(context);
			}
		}
		if (step != -1 && type.steps[step].IsComplete(this)) {
			NextStep();
		}
	}
}
