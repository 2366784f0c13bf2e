/*
 * A popup listing prop visibility categories in a ten-row scroll list. Each row has a three-state
 * toggle: On when the category is manually visible, Mixed when it is only automatically visible,
 * and Off otherwise. Start copies and sorts the category keys, builds the rows, scrolls
 * highlighted categories into view, then draws. Flipping a toggle sets the manual visibility and
 * redraws.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class UIVisibilityPopupWindowContents : UIWindowContents
{
	private const int DisplayedToggles = 10;
	private UIVerticalScrollList scrollList;
	private UILayoutBehavior[] toggleLayout = new UILayoutBehavior[DisplayedToggles];
	private UILabelBehavior[] toggleLabel = new UILabelBehavior[DisplayedToggles];
	private UIToggleBehavior[] toggleToggle = new UIToggleBehavior[DisplayedToggles];

	private List<string> categories = new List<string>();


	/// <summary>
	/// Only On sets manual visibility to true. Off, and Mixed if it ever arrives, both set it to
	/// false.
	/// </summary>
	private void Toggled(UIToggleBehavior.Value value)
	{
		Manager<PropManager>.Instance.SetVisibleManual(UIElementBehavior.current.obj as string, value == UIToggleBehavior.Value.On);

		scrollList.Refresh(categories.Count);
	}

	private void DisplayToggle(int disp, int entry)
	{
		// disp is 0 to DisplayedToggles-1

		string cat = categories[entry];
		toggleLabel[disp].SetText(cat);
		// The global key is the category name with its spaces removed, so "Tall Trees" becomes
		// "Oct.Visibility.TallTrees". Start builds the same key for its highlight check, so the
		// two must stay in step.
		toggleToggle[disp].SetValue(Manager<PropManager>.Instance.IsVisibleManual(cat) ? UIToggleBehavior.Value.On : (Manager<PropManager>.Instance.IsVisibleAuto(cat) ? UIToggleBehavior.Value.Mixed : UIToggleBehavior.Value.Off)).SetHidden(false).SetObject(cat).SetGlobalKey("Oct.Visibility." + String.Join(String.Empty, cat.Split(' ')));
	}
	private void DisplayBlankToggle(int disp)
	{
		toggleLabel[disp].SetText("");
		// Clears the key so a hidden row does not keep the previous category's key.
		toggleToggle[disp].SetHidden(true).SetGlobalKey(null);
	}
	/// <summary>
	/// Returns true for categories the prop manager marks as unlisted.
	/// </summary>
	public bool FilterToggle(int entry)
	{
		return Manager<PropManager>.Instance.IsUnlisted(categories[entry]);
	}

	protected override void Start()
    {
		base.Start();

		categories.AddRange(Manager<PropManager>.Instance.VisibileCategoryKeys());
		categories.Sort((string a, string b) =>
		{
			return a.CompareTo(b);
		});

		scrollList = Manager<UIManager>.Instance.AddVerticalScrollList(window, DisplayedToggles, DisplayToggle, DisplayBlankToggle, FilterToggle, false);

		for (int disp = 0; disp < DisplayedToggles; disp++)
		{
			toggleLayout[disp] = Manager<UIManager>.Instance.AddHorizontalGroup(scrollList).SetChildAlignment(TextAnchor.MiddleLeft);
			
			toggleLabel[disp] = Manager<UIManager>.Instance.AddLabel(toggleLayout[disp], "", false);

			toggleToggle[disp] = Manager<UIManager>.Instance.AddToggle(toggleLayout[disp], Toggled);
		}

		// Calls EnsureVisible once for each highlighted category, before the first Refresh.
		for (int entry = 0; entry < categories.Count; entry++)
		{
			if (Manager<UIManager>.Instance.IsHighlighted("Oct.Visibility." + String.Join(String.Empty, categories[entry].Split(' '))))
            {
				scrollList.EnsureVisible(entry);
            }
		}

		scrollList.Refresh(categories.Count);
    }
}
