/// <summary>
/// Base stage of a petition with a start hook, a completion poll and an end hook, all given the
/// owning Petition. The base never completes. The subclasses start a conversation, an important
/// conversation or a tutorial on the petition, and finish when it reports done. Each ends by
/// destroying or clearing what it started.
/// </summary>
public class PetitionStep : OctDatGlobal
{
	public string description { get; private set; }

	public PetitionStep(OctDatGlobalInitializer initializer) : base(initializer)
	{
	}

	public virtual void Begin(Petition petition)
	{
	}

	public virtual bool IsComplete(Petition petition)
	{
		return false;
	}

	public virtual void End(Petition petition)
	{
	}
}

public class ConversationPetitionStep : PetitionStep
{
	public ScriptableConversation conversation { get; private set; }

	public ConversationPetitionStep(OctDatGlobalInitializer initializer) : base(initializer)
	{
	}

	public override void Begin(Petition petition)
	{
		petition.BeginConversation(conversation);
	}

	public override bool IsComplete(Petition petition)
	{
		// A missing conversation counts as complete, so a step whose conversation could not start
		// does not stall the petition.
		if (petition.conversation == null)
		{
			return true;
		}
		return petition.conversation.complete;
	}

	public override void End(Petition petition)
	{
		if (petition.conversation != null)
		{
			petition.conversation.Destroy();
		}
	}
}

public class ImportantConversationPetitionStep : PetitionStep
{
	public ScriptableConversation conversation { get; private set; }

	public string pawnKey = "petitioner";

	public string rulerKey = "ruler";

	public string partyKey;

	public string caption;

	public float timeoutHours;

	public ScriptableConversationStep onTimeout;

	public ImportantConversationPetitionStep(OctDatGlobalInitializer initializer) : base(initializer)
	{
	}

	public override void Begin(Petition petition)
	{
		// timeoutHours is multiplied by 60 before being passed on. For example, 2 becomes 120.
		petition.BeginImportantConversation(conversation, pawnKey, rulerKey, partyKey, caption, timeoutHours * 60f);
	}

	public override bool IsComplete(Petition petition)
	{
		if (petition.importantConversation == null)
		{
			return true;
		}
		return petition.importantConversation.complete;
	}

	public override void End(Petition petition)
	{
		if (petition.importantConversation != null)
		{
			petition.importantConversation.Destroy();
		}
	}
}

public class TutorialPetitionStep : PetitionStep
{
	public TutorialDefinition tutorial { get; private set; }

	public TutorialPetitionStep(OctDatGlobalInitializer initializer) : base(initializer)
	{
	}

	public override bool IsComplete(Petition petition)
	{
		// The tutorial starts lazily on the first poll, which always reports incomplete. If
		// TryBeginTutorial leaves tutorial null, the next poll tries again.
		if (petition.tutorial == null)
		{
			petition.TryBeginTutorial(tutorial);
			return false;
		}
		// The step finishes once the started tutorial has been destroyed.
		return petition.tutorial.destroyed;
	}

	public override void End(Petition petition)
	{
		if (petition.tutorial != null)
		{
			petition.ClearTutorial();
		}
	}
}
