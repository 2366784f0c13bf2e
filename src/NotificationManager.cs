/*
 * Keeps the list of live notifications and shows them in a bottom-right scroll list of clickable
 * labels, filled from the bottom up. Notifications add and remove themselves through
 * AddNotification and RemoveNotification, and each of these rebuilds the display. Outside the main
 * menu, Tick advances every live notification and refreshes the labels so countdown text stays
 * current. A label click finds the notification stored on that label and makes it the focused one,
 * after the previous focus loses focus.
 */
using System;
using UnityEngine;
using TMPro;
using System.Collections.Generic;

public class NotificationManager : Manager<NotificationManager>
{
    /// <summary>
    /// Sizes both the scroll list and the label array.
    /// </summary>
    public const int DisplayedNotifications = 8;

    private UIVerticalScrollList notificationScrollList;
    public List<Notification> notifications { get; private set; } = new List<Notification>();
    UIClickableLabelBehavior[] notificationLabels = new UIClickableLabelBehavior[DisplayedNotifications];
    public Notification focusedNotification = null;

    public NotificationManager() 
    {
        notificationScrollList = (UIVerticalScrollList)Manager<UIManager>.Instance.AddVerticalScrollList(ManagerBehavior.Instance.bottomRight, NotificationManager.DisplayedNotifications, DisplayNotificationEntry, DisplayNotificationBlank, null, true, UIVerticalScrollList.Direction.BottomToTopAutoScrollDown, 1).SetRightAlign(true).SetRaycastTarget(false);
    }

    public override void BeginInitialization()
    {
        base.BeginInitialization();

        for (int i = 0; i < NotificationManager.DisplayedNotifications; ++i)
        {
            notificationLabels[i] = (UIClickableLabelBehavior)Manager<UIManager>.Instance.AddClickableLabel(
                notificationScrollList, "", NotificationClicked).SetAlignment(TextAlignmentOptions.CaplineRight).SetFontSize(22.0f)
                    .SetFontStyle(FontStyles.Bold).SetHeight(27.0f).SizeWidthToContent();
        }
    }

    public override void PostLoad()
    {
        base.PostLoad();
        notificationScrollList.Reset();
        notificationScrollList.Refresh(notifications.Count);
    }

    public override void ResetGame()
    {
        // Runs backwards because each Destroy removes its entry from this list through
        // RemoveNotification.
        for (int i = notifications.Count - 1; i >= 0; --i)
        {
            notifications[i].Destroy();
        }

        base.ResetGame();
    }

    public override void Destroy()
    {
        UnityEngine.Object.Destroy(notificationScrollList.gameObject);
        base.Destroy();
    }

    public void AddNotification(Notification notification)
    {
        notifications.Add(notification);
        notificationScrollList.Reset();
        notificationScrollList.Refresh(notifications.Count);
    }

    public void RemoveNotification(Notification notification)
    {
        int i = notifications.IndexOf(notification);
        notifications.RemoveAt(i);

        if (focusedNotification == notification)
        {
            focusedNotification = null;
        }

        notificationScrollList.Reset();
        notificationScrollList.Refresh(notifications.Count);
    }

    public override void Tick(float dt)
    {
        base.Tick(dt);

        if (ManagerBehavior.Instance.isMainMenu) { return; }

        // Iterates over a copy, since a notification that times out removes itself from the list
        // during the loop.
        foreach (Notification notify in notifications.ToArray())
        {
            if (!notify.destroyed)
            {
                notify.Tick();
            }
        }
        notificationScrollList.Refresh(notifications.Count);
    }

    void NotificationClicked()
    {
        Notification notify;
        // Each label carries the notification it shows, set by DisplayNotificationEntry; a blank
        // label carries null and is ignored here.
        if ((notify = UIElementBehavior.current.obj as Notification) != null)
        {
            FocusNotification(notify);
        }
    }

    public void FocusNotification(Notification notification)
    {
        if (focusedNotification != null)
        {
            focusedNotification.LostFocus();
        }

        // The base LostFocus clears this field, so the assignment has to come after it.
        focusedNotification = notification;
        focusedNotification.Clicked();
    }

    public void DefocusNotification()
    {
        if (focusedNotification != null)
        {
            focusedNotification.LostFocus();
        }
    }

    /// <summary>
    /// Called by the scroll list to fill display slot disp with the notification at list index
    /// entry.
    /// </summary>
    void DisplayNotificationEntry(int disp, int entry)
    {
        notificationLabels[disp].SetText(notifications[entry].GetText()).SetObject(notifications[entry]);
    }

    void DisplayNotificationBlank(int disp)
    {
        notificationLabels[disp].SetText("").SetObject(null);
    }
}
