/*
 * Notification that shows its title and detail text in a popup with a Close button. Clicking
 * toggles the popup, and losing focus or being destroyed removes it.
 */
using UnityEngine;

public class DismissPopupNotification : Notification
{
    public string details { get; private set; }
    /// <summary>
    /// Changes only the text used by the next popup opened; an already open popup keeps its old
    /// text.
    /// </summary>
    public void SetDetails(string details)
    {
        this.details = details;
    }

    UIWindowBehavior popup;

    public DismissPopupNotification(string notification, string details, Actor actor = null, float timeout = 0) : base(notification, actor, timeout)
    {
        this.details = details;
    }

    public DismissPopupNotification(OctSaveInitializer initializer) : base(initializer)
    {
    }

    protected override void Destroyed()
    {
        if (popup!=null)
        {
            Object.Destroy(popup.gameObject);
        }
        base.Destroyed();
    }

    public override void LostFocus()
    {
        base.LostFocus();
        if (popup!=null)
        {
            Object.Destroy(popup.gameObject);
        }
    }

    public override void Clicked()
    {
        base.Clicked();

        if (popup==null)
        {
            popup = Manager<UIManager>.Instance.AddPopupWindow(new Vector3(Screen.width*0.5f, Screen.height * 0.75f));

            var contents = popup.InstanceContents<UIDismissPopupWindowContents>();

            contents.SetTitle(notification);
            contents.SetText(details);
            contents.SetDismissButton("Close");

            // Closing the window clears the reference, so the next click builds a fresh popup
            // instead of toggling a closed one.
            popup.onClose += delegate {
                popup = null;
            };
        } else {
            Object.Destroy(popup.gameObject);
        }
    }
}
