/*
 * Looks up a petition stored in the conversation context under a configurable key and destroys it
 * if one is there. The conversation moves on whether or not a petition was found.
 */
using System;

public class CancelPetitionScriptableConversationStep : ScriptableConversationStep
{
    public string key = "petition";

    public CancelPetitionScriptableConversationStep(OctDatGlobalInitializer initializer) : base(initializer)
    {

    }

    public override void Enter(ScriptableConversationInstance instance)
    {
        base.Enter(instance);
        // A value of any other type becomes null through the as cast, so the destroy is skipped.
        var petition = instance.context.GetValue(key) as Petition;
        if (petition != null)
        {
            petition.Destroy();
        }
        instance.Progress();
    }
}
