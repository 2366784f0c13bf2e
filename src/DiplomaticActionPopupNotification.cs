/*
 * Notification for a quest's diplomatic action. On click it either starts the action's
 * conversation or toggles a choice popup listing the options. If the action has outcomes and none
 * has been chosen by the deadline, Tick calls the quest's timeout choice. The popup is removed
 * when the notification loses focus or is destroyed.
 */
using System;
using UnityEngine;

public class DiplomaticActionPopupNotification : Notification
{
    public Quest quest { get; private set; }

    UIWindowBehavior popup;

    public DiplomaticActionPopupNotification(Quest quest) : base(quest.action.Notification(quest.from, quest.to))
    {
        this.quest = quest;

        // A deadline is set only when the action offers outcomes and none is chosen yet: 60 to 180
        // seconds from now.
        if (quest.action.outcomes.Count > 0)
        {
            if (quest.outcome == null)
            {
                SetTimeFrame(new TimeFrame(Manager<TimeManager>.Instance.seconds + (120 * (0.5f + UnityEngine.Random.value))));
            }
        }
    }

    public DiplomaticActionPopupNotification(OctSaveInitializer initializer) : base(initializer)
    {
    }

    protected override void Destroyed()
    {
        if (popup != null)
        {
            UnityEngine.Object.Destroy(popup.gameObject);
            popup = null;
        }
        base.Destroyed();
    }

    public override void LostFocus()
    {
        base.LostFocus();
        if (popup != null)
        {
            UnityEngine.Object.Destroy(popup.gameObject);
            popup = null;
        }
    }

    public override void Clicked()
    {
        base.Clicked();

        // The conversation route is taken only while the quest has no conversation yet and the
        // action defines one; after that, clicks fall through to the popup.
        if (quest.conversation == null)
        {
            if (quest.action.conversation != null)
            {
                quest.TriggerConversation();
                return;
            }
        }

        // A second click while the popup is open closes it.
        if (popup == null)
        {
            popup = Manager<UIManager>.Instance.AddPopupWindow(new Vector3(Screen.width * 0.5f, Screen.height * 0.75f));

            var contents = popup.InstanceContents<UIDiplomaticActionPopupNotificationWindowContents>();
            contents.SetupChoices(this);
        }
        else
        {
            UnityEngine.Object.Destroy(popup.gameObject);
            popup = null;
        }
    }

    public override void Tick()
    {
        base.Tick();

        if (quest.outcome == null)
        {
            if (quest.action.outcomes.Count > 0)
            {
                // Each tick after the deadline, as long as outcomes exist and none has been
                // chosen, hands the choice to ChoiceTimeout.
                if (Manager<TimeManager>.Instance.seconds > timeframe)
                {
                    quest.ChoiceTimeout();
                }
            }
        }
    }
}
