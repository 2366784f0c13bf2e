/*
 * A conversation step that records a rejected petition under the same Noble-with-kingdom filter as
 * the script operation.
 */
using UnityEngine;


public class RejectedPetitionScriptableConversationStep : ScriptableConversationStep {

    public string petitionerKey = "petitioner";

    public RejectedPetitionScriptableConversationStep(OctDatGlobalInitializer initializer) : base(initializer) {
    }

    public override void Enter(ScriptableConversationInstance instance) {
        base.Enter(instance);

        Pawn petitioner = instance.context.GetValue(petitionerKey) as Pawn;

        if (petitioner != null && petitioner.title.kingdom != null && petitioner.title.type == PawnTitleType.Noble) {
            new RejectedPetitionInformation(petitioner);
        }

        // Progresses in every case, so the conversation never stalls when the petitioner is
        // missing or does not qualify.
        instance.Progress();
    }

}
