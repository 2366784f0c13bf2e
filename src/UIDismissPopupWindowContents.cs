/*
 * Generic message popup with a title, a body text and one button that closes the window. The
 * widgets are built in Awake rather than Start, so SetTitle, SetText and SetDismissButton work as
 * soon as the component is awake, before Start runs.
 */
using System;
using UnityEngine;
using UnityEngine.UI;


public class UIDismissPopupWindowContents : UIWindowContents
{
	private UILabelBehavior titleLabel;
	private UILabelBehavior textLabel;
	public UIButtonBehavior dismissButton;

	public void CloseWindow()
	{
		window.Close();
	}

	protected override void Awake()
	{
		base.Awake();

		window.SetChildAlignment(TextAnchor.UpperCenter)
			.SetPadding(new RectOffset(12, 12, 12, 12))
			.SetSpacing(12);

		// Both labels start empty and size their height to content, so they grow once SetTitle and
		// SetText fill them.
		titleLabel = (UILabelBehavior)
		Manager<UIManager>.Instance.AddLabel(window, "")
				.SetFontStyle(TMPro.FontStyles.Bold)
				.SetFontSize(24)
				.SetAlignment(TMPro.TextAlignmentOptions.Center)
				.SetFontColor(ManagerBehavior.Instance.titleTextColor)
				.SetWrapping(true)
				.SizeHeightToContent()
				.SetWidth(400)
		;

		textLabel = (UILabelBehavior)
		Manager<UIManager>.Instance.AddLabel(window, "")
				.SetAlignment(TMPro.TextAlignmentOptions.Center)
				.SetWrapping(true)
				.SizeHeightToContent()
				.SetWidth(400)
		;

		UILayoutBehavior controlLayout = Manager<UIManager>.Instance.AddHorizontalGroup(window);

		// The button is created with the caption "Dismiss" and CloseWindow as its click handler.
		dismissButton = Manager<UIManager>.Instance.AddButton(controlLayout, "Dismiss", CloseWindow);
	}

	public void SetTitle(string title)
	{
		titleLabel.SetText(title);
	}

	public void SetText(string text)
	{
		textLabel.SetText(text);
	}

	/// <summary>
	/// Only the caption is replaced. A non-null handler is added through AddLeftClickHandler
	/// alongside the CloseWindow handler registered at creation.
	/// </summary>
	public void SetDismissButton(string caption, Action handler = null)
	{
		dismissButton.SetText(caption);

		if (handler != null)
		{
			dismissButton.AddLeftClickHandler(handler);
		}
	}
}
