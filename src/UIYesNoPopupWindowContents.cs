/*
 * A yes/no dialog built in Awake, so its labels and buttons exist as soon as the window is
 * created. Callers then set the title, text and button captions. Both buttons always close the
 * window; SetYesButton and SetNoButton can attach an extra click handler.
 */
using System;
using UnityEngine;

public class UIYesNoPopupWindowContents : UIWindowContents
{
	private UILabelBehavior titleLabel;
    private UILabelBehavior textLabel;
    public UIButtonBehavior yesButton;
	public UIButtonBehavior noButton;

	/// <summary>
	/// Checks for a null window before closing, so the call is harmless once the window reference
	/// is gone.
	/// </summary>
	public void CloseWindow()
	{
		if (window != null)
		{
			window.Close();
		}
	}

	protected override void Awake()
    {
        base.Awake();

        window.SetChildAlignment(TextAnchor.UpperCenter);
        window.SetSpacing(6);

        titleLabel = (UILabelBehavior)Manager<UIManager>.Instance.AddLabel(window, "", false).SetFontStyle(TMPro.FontStyles.Bold).SetFontSize(24).SetAlignment(TMPro.TextAlignmentOptions.Center).SetFontColor(ManagerBehavior.Instance.titleTextColor).SetWrapping(true).SizeHeightToContent().SetWidth(400);

        textLabel = (UILabelBehavior)Manager<UIManager>.Instance.AddLabel(window, "", false).SetAlignment(TMPro.TextAlignmentOptions.Center).SetWrapping(true).SizeHeightToContent().SetWidth(400);

        UIElementBehavior horiz = Manager<UIManager>.Instance.AddHorizontalGroup(window);
        yesButton = Manager<UIManager>.Instance.AddButton(horiz, "yes", CloseWindow);
		noButton = Manager<UIManager>.Instance.AddButton(horiz, "no", CloseWindow);
	}

	/// <summary>
	/// The labels are assigned in Awake; calling a setter before Awake has run finds them null.
	/// </summary>
	public void SetTitle(string title)
    {
        titleLabel.SetText(title);
    }
	public void SetText(string text)
	{
		textLabel.SetText(text);
	}
	/// <summary>
	/// The handler is added alongside CloseWindow, not in its place, so the dialog still closes.
	/// </summary>
	public void SetYesButton(string caption, Action handler = null)
	{
		yesButton.SetText(caption);
		if (handler != null)
		{
			yesButton.AddLeftClickHandler(handler);
		}
	}
	public void SetNoButton(string caption, Action handler = null)
	{
		noButton.SetText(caption);
		if (handler != null)
		{
			noButton.AddLeftClickHandler(handler);
		}
	}
}
