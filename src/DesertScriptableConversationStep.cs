/*
 * Removes the pawn stored in the context from its current allegiance, with no new kingdom and no
 * title, recorded as desertion. The conversation always progresses afterwards.
 */
using System;

public class DesertScriptableConversationStep : ScriptableConversationStep
{
    public string pawn = "pawn";
    public string party = "party";

    public DesertScriptableConversationStep(OctDatGlobalInitializer initializer) : base(initializer)
    {

    }

    public override void Enter(ScriptableConversationInstance instance)
    {
        base.Enter(instance);

        var pawn = instance.context.GetValue(this.pawn) as Pawn;
        if (pawn != null)
        {
            // When the context has no party under the key, the same transfer runs with a null
            // party. A missing party therefore does not stop the desertion.
            var party = instance.context.GetValue(this.party) as Party;
            if (party != null)
            {
                pawn.Transfer(PawnTransferReason.Deserted, null, PawnTitleType.None, party, null, false);
            }
            else
            {
                pawn.Transfer(PawnTransferReason.Deserted, null, PawnTitleType.None, null, null, false);
            }
        }
        instance.Progress();
    }
}
