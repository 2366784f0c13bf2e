/*
 * Notification whose click toggles a yes/no popup showing its text and details. Either button runs
 * the matching handler and then destroys the notification, which also closes the popup.
 */
using System;

public class YesNoPopupNotification : Notification
{
    public string details;
    public string yesCaption;
    public YesNoPopupHandler yesHandler;
    public string noCaption;
    public YesNoPopupHandler noHandler;

    UIWindowBehavior popup;

    /// <summary>
    /// No timeout is passed, so the notification has no deadline and remains until it is destroyed.
    /// </summary>
    public YesNoPopupNotification(string notification, string details, string yesCaption, string noCaption, Actor actor = null) : base(notification, actor)
    {
        this.details = details;
        this.yesCaption = yesCaption;
        this.noCaption = noCaption;
    }
    public YesNoPopupNotification(OctSaveInitializer initializer) : base(initializer) { }

    protected override void Destroyed()
    {
        if (popup != null)
        {
            UnityEngine.Object.Destroy(popup.gameObject);
        }

        base.Destroyed();
    }

    public override void LostFocus()
    {
        base.LostFocus();

        // Losing focus to another notification closes the open popup.
        if (popup != null)
        {
            UnityEngine.Object.Destroy(popup.gameObject);
        }
    }

    public override void Clicked()
    {
        base.Clicked();

        if (popup == null)
        {
            popup = Manager<UIManager>.Instance.AddPopupWindow(new UnityEngine.Vector3(UnityEngine.Screen.width * 0.5f, UnityEngine.Screen.height * 0.75f));
            UIYesNoPopupWindowContents popupContents = popup.InstanceContents<UIYesNoPopupWindowContents>();
            popupContents.SetTitle(notification);
            popupContents.SetText(details);
            popupContents.SetYesButton(yesCaption, () => { yesHandler(this); Destroy(); });
            popupContents.SetNoButton(noCaption, () => { noHandler(this); Destroy(); });
            // Clearing the reference when the window closes lets the next click build a new popup.
            popup.onClose += () => { popup = null; };
        }
        else
        {
            // A second click while the popup is open closes it.
            UnityEngine.Object.Destroy(popup.gameObject);
        }
    }
}
