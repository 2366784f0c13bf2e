/// <summary>
/// Menu entry standing for a pending ImportantConversation. It takes its caption from the
/// conversation, and choosing it queues that conversation instead of opening a submenu. It stops
/// being relevant once the conversation is destroyed or its party has disbanded.
/// </summary>
public class ImportantConversationTopic : ConversationTopic
{
    public ImportantConversation importantConversation
    {
        get;
        private set;
    }

    public ImportantConversationTopic(ImportantConversation importantConversation)
    {
        this.importantConversation = importantConversation;
    }

    public ImportantConversationTopic(OctSaveInitializer initializer) : base(initializer)
    {

    }

    public override string GetCaption()
    {
        return this.importantConversation.GetCaption();
    }

    /// <summary>
    /// False makes RootConversationTopic call Chosen instead of pushing this topic.
    /// </summary>
    public override bool PushWhenChosen()
    {
        return false;
    }

    public override void Chosen()
    {
        Manager<ConversationManager>.Instance.QueueScriptableConversation(this.importantConversation);
    }

    public override bool StillRelevant(OctScriptContext context)
    {
        if (importantConversation.destroyed)
        {
            return false;
        }
        // A null party does not make the topic irrelevant. Only a party that exists and has
        // disbanded does.
        if (importantConversation.party != null && importantConversation.party.disbanded)
        {
            return false;
        }

        return true;
    }
}
