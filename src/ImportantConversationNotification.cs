/*
 * Notification that queues an important conversation when clicked and tells the conversation when
 * the notification times out.
 */
using UnityEngine;

public class ImportantConversationNotification : Notification, IOctSavePostLoad
{
    public ImportantConversation conversation { get; private set; }

    /// <summary>
    /// With no pawn on the conversation, the notification is created with the default character.
    /// </summary>
    public ImportantConversationNotification(ImportantConversation conversation, string notification, float timeout = 0) : base(notification, conversation.pawn != null ? conversation.pawn.character : default, timeout)
    {
        this.conversation = conversation;
    }

    public ImportantConversationNotification(OctSaveInitializer initializer) : base(initializer)
    {
    }

    public void PostLoad()
    {
        // After a load, removes conversation.Timeout from the restored onTimeout handler; the
        // Timeout override below informs the conversation directly.
        if (onTimeout != null)
        {
            onTimeout -= conversation.Timeout;
        }
    }

    public override void Clicked()
    {
        base.Clicked();

        Manager<ConversationManager>.Instance.QueueScriptableConversation(conversation);
    }

    public override void Timeout()
    {
        // The conversation is told before the base timeout handling runs.
        conversation.Timeout(this);
        base.Timeout();
    }
}
