/*
 * Has the pawn stored under one context key be captured by the pawn stored under another key.
 * Nothing happens unless both values are pawns, and the conversation always progresses afterwards.
 */
using System;

public class CaptureScriptableConversationStep : ScriptableConversationStep
{
    public string pawn = "pawn";
    public string by = "ruler";

    public CaptureScriptableConversationStep(OctDatGlobalInitializer initializer) : base(initializer)
    {

    }

    public override void Enter(ScriptableConversationInstance instance)
    {
        base.Enter(instance);

        // The fields hold context keys, not pawns. The locals shadow them, which is why the
        // lookups read this.pawn and this.by.
        Pawn pawn = instance.context.GetValue(this.pawn) as Pawn;
        if (pawn != null)
        {
            Pawn by = instance.context.GetValue(this.by) as Pawn;
            if (by != null)
            {
                pawn.Captured(by);
            }
        }
        instance.Progress();
    }
}
