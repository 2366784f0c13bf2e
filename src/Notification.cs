/*
 * Represents a clickable on-screen message that registers itself with NotificationManager when it
 * is constructed, may expire at a game-time deadline, and runs caller-supplied callbacks when it
 * is clicked, times out or is destroyed. The manager calls Tick each frame. Once the deadline
 * passes, Tick fires Timeout and then Destroy, and Destroy unregisters the notification.
 * Subclasses override Clicked, LostFocus, Destroyed or the audio name to extend this.
 */
using TMPro;
using UnityEngine;

public class Notification : IOctSavePostLoad
{
    protected UILabelBehavior label;
    private NotificationDelegate onClick;
    protected NotificationDelegate onTimeout;
    private NotificationDelegate onDestroy;

    public string notification { get; private set; }
    public void SetNotification(string notification) { this.notification = notification; }

    public Actor actor { get; private set; }
    public void SetActor(Actor actor) { this.actor = actor; }
    [field: OctSaveIgnoreField] public TimeStamp timeout { get; private set; }
    public TimeFrame timeframe { get; private set; }
    public void SetTimeFrame(TimeFrame timeframe) { this.timeframe = timeframe; }
    public bool destroyed { get; private set; }

    public void AddOnClick(NotificationDelegate callback)
    {
        onClick += callback;
    }

    public void AddOnTimeout(NotificationDelegate callback)
    {
        onTimeout += callback;
    }

    public void AddOnDestroy(NotificationDelegate callback)
    {
        onDestroy += callback;
    }

    protected virtual string NotificationAudio
    {
        get { return "NotificationArrived"; }
    }

    /// <summary>
    /// A positive timeoutLength becomes an absolute deadline: with the clock at 100 seconds and a
    /// length of 30, the timeframe is 130. Zero or a negative length gives TimeFrame.Zero, which
    /// Tick and GetText treat as no expiry.
    /// </summary>
    public Notification(string notification, Actor actor = null, float timeoutLength = 0.0f) : this(notification, timeoutLength > 0.0f ? new TimeFrame(Manager<TimeManager>.Instance.seconds + timeoutLength) : TimeFrame.Zero, actor) { }
    public Notification(string notification, TimeFrame timeout, Actor actor = null)
    {
        this.notification = notification;
        this.timeframe = timeout;
        this.actor = actor;

        // The arrival sound plays only during play outside the main menu, but registration with
        // the manager happens in every case.
        if (ManagerBehavior.Instance.state == ManagerBehavior.GameState.Playing
            && !ManagerBehavior.Instance.isMainMenu)
        {
            Manager<UIManager>.Instance.PlayAudio(Manager<AudioManager>.Instance.global.GetHandle(NotificationAudio));
        }

        Manager<NotificationManager>.Instance.AddNotification(this);
    }
    public Notification(OctSaveInitializer initializer) { }
    ~Notification() { }

    /// <summary>
    /// A non-zero timeout stamp is turned into the timeframe that Tick and GetText read.
    /// </summary>
    public void PostLoad()
    {
        if (!timeout.IsZero())
        {
            timeframe = new TimeFrame(timeout);
        }
    }

    public virtual string GetText()
    {
        // With a deadline, the remaining time from TimeManager is appended after a space.
        return timeframe.IsZero() ? notification : notification + " " + Manager<TimeManager>.Instance.TimeUntil(timeframe.At());
    }

    public virtual void LostFocus()
    {
        Manager<NotificationManager>.Instance.focusedNotification = null;
    }

    public virtual void SetActive(bool active)
    {
        label.SetActive(active);
    }

    public virtual void Clicked()
    {
        Manager<TipsManager>.Instance.PerformedAction("Oct.Tips.Notifications.Click");
        if (onClick != null)
        {
            onClick(this);
        }

        // The second argument to Select comes from the selection manager's AddToSelection, so that
        // manager decides whether the actor is added to the selection or replaces it.
        if (actor != null && !actor.offMap)
        {
            Manager<SelectionManager>.Instance.Select(actor.behavior, Manager<SelectionManager>.Instance.AddToSelection());
            Manager<CameraManager>.Instance.FocusOn(actor.pos);
        }
    }

    public virtual void Timeout()
    {
        if (onTimeout != null)
        {
            onTimeout(this);
        }
    }

    protected virtual void Destroyed()
    {
        if (onDestroy != null)
        {
            onDestroy(this);
        }

        Manager<NotificationManager>.Instance.RemoveNotification(this);
    }

    public void Destroy()
    {
        if (destroyed) { return; }
        Destroyed();
        destroyed = true;
    }

    public virtual void Tick()
    {
        if (!timeframe.IsZero())
        {
            if (Manager<TimeManager>.Instance.seconds > timeframe)
            {
                // Timeout callbacks run first and may destroy the notification themselves, so
                // Destroy is called only if they did not.
                Timeout();
                if (!destroyed)
                {
                    Destroy();
                }
            }
        }
    }
}
