/*
 * Notification tied to a complaint moment. Clicking tries to trigger the complaint type's
 * continuation petition, and timing out passes the timeout on to the moment.
 */
using System;
using UnityEngine;

public class ComplaintResolutionPopupNotification : Notification
{
    public ComplaintMoment moment { get; private set; }

    /// <summary>
    /// Times out after a random 0.5 to 1.5 days.
    /// </summary>
    public ComplaintResolutionPopupNotification(ComplaintMoment moment, string notification) : base(notification, moment.complainee.character, TimeManager.SecondsPerDay * (0.5f + UnityEngine.Random.value))
    {
        this.moment = moment;
    }

    public ComplaintResolutionPopupNotification(OctSaveInitializer initializer) : base(initializer)
    {
    }

    public override void Clicked()
    {
        base.Clicked();
        Manager<PetitionManager>.Instance.TryTriggerPetition(moment.complaintType.continuePetition, moment.complainer, moment.context);
    }

    public override void Timeout()
    {
        base.Timeout();
        moment.Timeout();
    }
}
