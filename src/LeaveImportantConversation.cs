/*
 * A pending conversation about a pawn leaving the party, with a random timeout of 0.5 to 1.5 days.
 * If it times out, the pawn leaves and every party member learns of it. If the pawn changes its
 * mind first, the conversation ends with a positive toast and celebration.
 */
using System;
using UnityEngine;

public class LeaveImportantConversation : ImportantConversation
{
    public LeaveImportantConversation(Pawn pawn, Pawn ruler, Party party, ScriptableConversation conversation, string notification) : base(pawn, ruler, party, conversation, notification, TimeManager.SecondsPerDay * (0.5f + UnityEngine.Random.value))
    {

    }

    public LeaveImportantConversation(OctSaveInitializer initializer) : base(initializer)
    {

    }

    /// <summary>
    /// The transfer runs before base.Timeout, so the departure happens whether the base then
    /// destroys or requeues the conversation. The party and its leader's title must be present.
    /// </summary>
    public override void Timeout(Notification notification)
    {
        Information info = null;

        // A leader with a kingdom means the pawn defects to that kingdom as a noble. Otherwise it
        // deserts with no kingdom or title.
        if (party.leader.title.kingdom != null)
        {
            info = pawn.Transfer(PawnTransferReason.Defected, party.leader.title.kingdom, PawnTitleType.Noble, party, null, false);
        }
        else
        {
            info = pawn.Transfer(PawnTransferReason.Deserted, null, PawnTitleType.None, party, null, false);
        }

        foreach (var other in party.members)
        {
            // The same Information returned by Transfer is added to every remaining member of the
            // party.
            other.AddInformation(info, null, null);
        }

        base.Timeout(notification);
    }

    public override void Tick(float dt)
    {
        // Once the pawn wants to stay in the party again, the pending departure is cancelled and
        // destroyed after the opinion and celebration effects.
        if (pawn.WantsToJoinParty(party) == false)
        {
            Manager<ToastManager>.Instance.QueueToast(pawn.GetName() + " no longer wants to leave!", ToastStinger.Positive, 0f, null);

            pawn.ImprovedOpinion();
            pawn.title.kingdom.faction.Celebrate(null);
            Destroy();
            return;
        }
    }
}
