/*
 * Conversation step that, on entry, makes the same noble-with-kingdom check as the script
 * operation and creates the approved-petition fact. It then always advances the conversation, so
 * the step never waits, even when no petitioner is found.
 */
using System;
using UnityEngine;

public class ApprovedPetitionScriptableConversationStep : ScriptableConversationStep
{
    public string petitionerKey = "petitioner";

    public ApprovedPetitionScriptableConversationStep(OctDatGlobalInitializer initializer) : base(initializer)
    {
    }

    public override void Enter(ScriptableConversationInstance instance)
    {
        base.Enter(instance);
        var petitioner = instance.context.GetValue(petitionerKey) as Pawn;
        if (petitioner != null)
        {
            if (petitioner.title.kingdom != null && petitioner.title.type == PawnTitleType.Noble)
            {
                new ApprovedPetitionInformation((PawnContext)petitioner);
            }
        }

        instance.Progress();
    }
}
