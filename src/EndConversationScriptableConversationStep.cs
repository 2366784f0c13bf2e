/*
 * Ends the live ConversationManager conversation, but only when it is between the pawn and ruler
 * stored in this conversation's context. The scripted conversation always progresses afterwards.
 */
using System;

public class EndConversationScriptableConversationStep : ScriptableConversationStep
{
    public string pawn = "pawn";
    public string ruler = "ruler";

    public EndConversationScriptableConversationStep(OctDatGlobalInitializer initializer) : base(initializer)
    {

    }

    public override void Enter(ScriptableConversationInstance instance)
    {
        base.Enter(instance);
        // Each check narrows the match: a conversation must be active, both context values must be
        // pawns, and the manager's pawn and ruler must be those same objects.
        if (Manager<ConversationManager>.Instance.inConversation)
        {
            Pawn pawn = instance.context.GetValue(this.pawn) as Pawn;
            if (pawn != null)
            {
                Pawn ruler = instance.context.GetValue(this.ruler) as Pawn;
                if (ruler != null && Manager<ConversationManager>.Instance.pawn == pawn && Manager<ConversationManager>.Instance.ruler == ruler)
                {
                    // A step in a conversation about other pawns never reaches this call, so it
                    // cannot end an unrelated conversation.
                    Manager<ConversationManager>.Instance.EndConversation();
                }
            }
        }

        instance.Progress();
    }
}
