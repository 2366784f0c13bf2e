using UnityEngine;

/// <summary>
/// A topic that queues a scriptable conversation for the current pawn and ruler, with no party.
/// </summary>
public class ScriptableConversationTopic : ConversationTopic
{
	///<summary>Conversation to be played.</summary>
	public ScriptableConversation conversation
	{
		get;
		private set;
	}

	public ScriptableConversationTopic(ScriptableConversation conversation)
	{
		this.conversation = conversation;
	}

	public ScriptableConversationTopic(OctSaveInitializer initializer) : base(initializer) {}

	///<summary>Whether this topic renders captions with a caption pusher.</summary>
	public override bool PushWhenChosen()
	{
		return false;
	}

	///<summary>Invoked when this topic is chosen.</summary>
	public override void Chosen()
	{
		ScriptableConversationInstance instance = new ScriptableConversationInstance
		(
			Manager<ConversationManager>.Instance.pawn, 
			Manager<ConversationManager>.Instance.ruler, 
			null, 
			conversation
		);
		Manager<ConversationManager>.Instance.QueueScriptableConversation(instance);
	}

	///<summary>What to display.</summary>
	public override string GetCaption()
	{
		return conversation.caption;
	}

	///<summary>Whether this conversation is still relevant so as not to be deleted.</summary>
	public override bool StillRelevant(OctScriptContext context)
	{
		// The topic stays while the conversation scores above zero.
		return conversation.Score(context) > 0f;
	}
}
