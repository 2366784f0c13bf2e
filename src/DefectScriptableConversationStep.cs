/*
 * Moves the pawn stored in the context into the kingdom of a party's leader as a noble, recorded
 * as a defection. Nothing happens unless both the pawn and the party are present.
 */
using System;

public class DefectScriptableConversationStep : ScriptableConversationStep
{
    public string pawn = "pawn";
    public string party = "party";

    public DefectScriptableConversationStep(OctDatGlobalInitializer initializer) : base(initializer)
    {

    }

    public override void Enter(ScriptableConversationInstance instance)
    {
        base.Enter(instance);

        var pawn = instance.context.GetValue(this.pawn) as Pawn;
        if (pawn != null)
        {
            var party = instance.context.GetValue(this.party) as Party;
            if (party != null)
            {
                // The target kingdom comes from party.leader.title, so the party must have a
                // leader that has a title.
                pawn.Transfer(PawnTransferReason.Defected, party.leader.title.kingdom, PawnTitleType.Noble, party, null, false);
            }
        }
        instance.Progress();
    }
}
