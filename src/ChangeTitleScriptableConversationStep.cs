/*
 * Sets the title type of the pawn stored under a context key to the configured value. A missing
 * pawn is ignored, and the conversation always progresses.
 */
using System;

public class ChangeTitleScriptableConversationStep : ScriptableConversationStep
{
    public string pawn = "pawn";
    public PawnTitleType title;

    public ChangeTitleScriptableConversationStep(OctDatGlobalInitializer initializer) : base(initializer)
    {

    }

    public override void Enter(ScriptableConversationInstance instance)
    {
        base.Enter(instance);
        Pawn pawn = instance.context.GetValue(this.pawn) as Pawn;
        if (pawn != null)
        {
            pawn.ChangeTitle(title);
        }
        instance.Progress();
    }
}
