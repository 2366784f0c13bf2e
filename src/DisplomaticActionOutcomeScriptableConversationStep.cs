/*
 * Reports the configured diplomatic outcome to the quest behind the running conversation, then
 * progresses.
 */
using System;

public class DisplomaticActionOutcomeScriptableConversationStep : ScriptableConversationStep
{
    public DiplomaticActionOutcome outcome;

    public DisplomaticActionOutcomeScriptableConversationStep(OctDatGlobalInitializer initializer) : base(initializer)
    {

    }

    public override void Enter(ScriptableConversationInstance instance)
    {
        base.Enter(instance);

        // Only a DiplomaticActionScriptableConversationInstance carries a quest. Any other
        // instance skips the report and just moves on.
        DiplomaticActionScriptableConversationInstance diplomatic = instance as DiplomaticActionScriptableConversationInstance;
        if (diplomatic != null)
        {
            diplomatic.quest.OutcomeChosen(outcome);
        }
        instance.Progress();
    }
}
