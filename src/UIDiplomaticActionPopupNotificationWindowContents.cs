/*
 * Shows a diplomatic quest notification with a bold title, the action's details between the
 * quest's two parties, an optional outcome caption, and a Close button. SetupChoices must store
 * the notification before Start, which reads its quest, action and outcome. Close defocuses the
 * current notification through the notification manager and does not destroy the window itself.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;


public class UIDiplomaticActionPopupNotificationWindowContents : UIWindowContents
{
	protected override void Start()
	{
		base.Start();

		Quest quest = notification.quest;
		DiplomaticAction action = quest.action;

		window.SetChildAlignment(TextAnchor.UpperCenter)
				.SetPadding(new RectOffset(12, 12, 12, 12))
				.SetSpacing(12);

		Manager<UIManager>.Instance.AddLabel(window, notification.notification)
				.SetFontStyle(TMPro.FontStyles.Bold)
				.SetAutoSize(true, 14, 24)
				.SetAlignment(TMPro.TextAlignmentOptions.Center)
				.SetFontColor(ManagerBehavior.Instance.titleTextColor)
				.SetWidth(400)
				.SetHeight(32)
		;

		textLabel = (UILabelBehavior)
		Manager<UIManager>.Instance.AddLabel(window, action.Details(quest.from, quest.to))
				.SetAlignment(TMPro.TextAlignmentOptions.Center)
				.SetWrapping(true)
				.SizeHeightToContent()
				.SetWidth(400)
		;

		DiplomaticActionOutcome outcome = notification.quest.outcome;

		// The outcome line is added only when the outcome has a caption. It is rendered through
		// Caption with the same parties as the details.
		if (outcome.caption != null)
		{
			Manager<UIManager>.Instance.AddLabel(window, outcome.Caption(quest.from, quest.to))
					.SetAlignment(TMPro.TextAlignmentOptions.Center)
					.SetWidth(400)
			;
		}

		dismiss = (UIButtonBehavior)
		Manager<UIManager>.Instance.AddButton(window, "Close", Dismiss)
				.SetWidth(400)
		;

		dismiss.SetText("Close");
	}

	public List<UIButtonBehavior> choiceButtons = new List<UIButtonBehavior>();

	private UILabelBehavior textLabel;
	public UIButtonBehavior dismiss;
	private DiplomaticActionPopupNotification notification;

	private void Dismiss()
	{
		Manager<NotificationManager>.Instance.DefocusNotification();
	}

	public void SetupChoices(DiplomaticActionPopupNotification notification)
	{
		this.notification = notification;
	}
}
