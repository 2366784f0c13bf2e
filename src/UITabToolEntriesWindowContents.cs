/*
 * Shows a tool's tree of entries. The top row holds a back button and up to six labels that form a
 * path. Below it is a scroll list with one row of eight icon buttons for the entries at the
 * current level. The level shown is the active entry's children, or its parent's children when the
 * active entry has no children, or the tool's root entries. Clicking a modal entry makes it active
 * and moves into it, while other entries run their own Activated. Start calls UpdateList, which
 * reads the tool, so SetTool must come first. Update lights up the back button when a highlighted
 * key sits at a level above.
 */
using System.Collections.Generic;
using UnityEngine;

public class UITabToolEntriesWindowContents : UIWindowContents
{
	private static int DisplayedRows = 1;

	private static int DisplayedPerRow = 8;

	private static int PathDepth = 6;

	private UILabelBehavior[] pathEntries = new UILabelBehavior[PathDepth];

	/// <summary>
	/// With one row of eight, the button array holds 8 buttons.
	/// </summary>
	private UIIconButtonBehavior[] buttons = new UIIconButtonBehavior[DisplayedRows * DisplayedPerRow];

	/// <summary>
	/// The entry whose children are shown (null at the root); Refresh builds the path labels from
	/// it.
	/// </summary>
	private TabToolEntry listProvider;

	private List<TabToolEntry> list;

	private UILayoutBehavior path;

	private UIButtonBehavior backButton;

	private UIHighlightBehavior backHighlight;

	private UIVerticalScrollList scroll;

	public TabTool tool { get; private set; }

	public void SetTool(TabTool tool)
	{
		this.tool = tool;
	}

	private void PathBack()
	{
		if (tool.activeEntry != null)
		{
			// An entry with children shows its own children, so going back shows the level above
			// it. A leaf shows its parent's children, so going back skips to the grandparent. The
			// list is updated once the button animation ends.
			if (tool.activeEntry.children != null)
			{
				tool.SetActiveEntry(tool.activeEntry.parent);
				(UIElementBehavior.current as UIButtonBehavior)?.clickable.anims.AnimateAction(((UIButtonBehavior)UIElementBehavior.current).clickable.anims.End(), UpdateList, true);
			}
			else if (tool.activeEntry.parent != null)
			{
				tool.SetActiveEntry(tool.activeEntry.parent.parent);
				(UIElementBehavior.current as UIButtonBehavior)?.clickable.anims.AnimateAction(((UIButtonBehavior)UIElementBehavior.current).clickable.anims.End(), UpdateList, true);
			}
			else
			{
				// With no parent to return to, or no active entry, going back closes every tool.
				Manager<ToolsManager>.Instance.DeactivateAll();
			}
		}
		else
		{
			Manager<ToolsManager>.Instance.DeactivateAll();
		}
	}

	private void PathClicked()
	{
		// Path labels carry either an entry or the tool itself as their object. Clicking the
		// tool's label clears the active entry and returns to the root.
		if (UIElementBehavior.current.obj is TabToolEntry entry)
		{
			tool.SetActiveEntry(entry);
		}
		else
		{
			tool.SetActiveEntry(null);
		}
		UpdateList();
	}

	private void Tooltip(UIWindowBehavior popup)
	{
		if (UIElementBehavior.current.obj is TabToolEntry { tooltipProvider: not null } tabToolEntry)
		{
			tabToolEntry.tooltipProvider(popup);
		}
	}

	private void Disp(int disp, int entry)
	{
		TabToolEntry obj = list[entry];
		// The entry is stored on the button so that Activated and Tooltip can read it back from
		// UIElementBehavior.current.obj.
		buttons[disp].SetActivated(tool.activeEntry == obj).SetObject(obj).SetActive(true);
		buttons[disp].SetIcon(obj.icon);
		buttons[disp].SetIconMaterial(obj.iconMaterial);
		buttons[disp].SetText(obj.caption);
		buttons[disp].SetGlobalKey(obj.globalKey);
		buttons[disp].SetObject(obj);
		buttons[disp].SetUsable(obj.usable);
	}

	private void DispBlank(int disp)
	{
		buttons[disp].SetIcon(null).SetIconMaterial(null).SetActivated(false)
			.SetText(null)
			.SetActive(false);
		buttons[disp].SetGlobalKey(null);
	}

	private bool Filter(int entry)
	{
		// Returns true when the entry has a gate and that gate is closed; an entry without a gate
		// returns false.
		if (list[entry].gate != null)
		{
			return !Manager<FlowManager>.Instance.IsGateOpen(list[entry].gate);
		}
		return false;
	}

	public void Activate(int index)
	{
		// Indices past the eighth button are ignored; otherwise a left click is simulated on the
		// button.
		if (index < buttons.Length && buttons[index] != null)
		{
			buttons[index].LeftClick();
		}
	}

	private void Activated()
	{
		if (UIElementBehavior.current.obj is TabToolEntry { usable: not false } tabToolEntry)
		{
			// A modal entry becomes active and the labels refresh at once, while the list is
			// rebuilt only after the button animation ends. A non-modal entry runs its own action
			// and leaves the level unchanged.
			if (tabToolEntry.modal)
			{
				tool.SetActiveEntry(tabToolEntry);
				Refresh();
				(UIElementBehavior.current as UIButtonBehavior)?.clickable.anims.AnimateAction(((UIButtonBehavior)UIElementBehavior.current).clickable.anims.End(), UpdateList, true);
			}
			else
			{
				tabToolEntry.Activated();
			}
		}
	}

	protected override void OnDisable()
	{
		// The back-button highlight is destroyed on disable, and Update creates it again when it
		// is needed.
		if (backHighlight != null)
		{
			Object.Destroy(backHighlight.gameObject);
			backHighlight = null;
		}
		base.OnDisable();
	}

	protected override void Start()
	{
		base.Start();
		window.SetColor(Color.white);
		window.SetSprite(ToolsUIAssets.Instance.window);
		window.SetPadding(new RectOffset(24, 24, 24, 24));
		window.SetSpacing(4f);
		path = Manager<UIManager>.Instance.AddHorizontalGroup(window).SetChildAlignment(TextAnchor.MiddleLeft).SetPadding(new RectOffset(8, 8, 0, 0))
			.SetSpacing(4f);
		backButton = (UIButtonBehavior)(object)Manager<UIManager>.Instance.AddButton(path, null, PathBack).SetButton(ToolsUIAssets.Instance.back).SizeButtonToTexture(1f)
			.SetGlobalKey("Oct.Tools.Back");
		for (int i = 0; i < PathDepth; i++)
		{
			pathEntries[i] = (UILabelBehavior)(object)Manager<UIManager>.Instance.AddLabel(path, null, true).SetAlignment(TMPro.TextAlignmentOptions.CenterGeoAligned).SizeHeightToContent()
				.SizeWidthToContent()
				.AddLeftClickHandler(PathClicked);
		}
		// The scroll list calls Disp, DispBlank and Filter to fill, blank and filter its buttons.
		// It shows one row of eight.
		scroll = Manager<UIManager>.Instance.AddVerticalScrollList(window, DisplayedRows, Disp, DispBlank, Filter, true, UIVerticalScrollList.Direction.TopToBottom, DisplayedPerRow);
		for (int j = 0; j < DisplayedRows; j++)
		{
			UILayoutBehavior uILayoutBehavior = Manager<UIManager>.Instance.AddHorizontalGroup(scroll).SetSpacing(8f);
			for (int k = 0; k < DisplayedPerRow; k++)
			{
				// Buttons are stored row by row, so button k of row j sits at j * 8 + k.
				buttons[j * DisplayedPerRow + k] = (UIIconButtonBehavior)(object)Manager<UIManager>.Instance.AddIconButton(uILayoutBehavior, Activated).SetIconColor(Color.white).SetOutline(true)
					.SetWidth(64f)
					.SetHeight(64f)
					.SetTooltipProvider(Tooltip);
			}
		}
		UpdateList();
	}

	public void UpdateList()
	{
		TabToolEntry activeEntry = tool.activeEntry;
		// A leaf that is active shows the siblings it sits among, not an empty list.
		if (activeEntry != null && activeEntry.children == null)
		{
			activeEntry = activeEntry.parent;
		}
		List<TabToolEntry> list;
		if (activeEntry != null)
		{
			list = activeEntry.children;
		}
		else
		{
			list = tool.rootEntries;
		}
		List<TabToolEntry> value = list;
		// The lists are compared by reference. Only a real change of level resets the scroll and
		// snaps each button's clickable to its current state; otherwise only a refresh happens.
		if (value != this.list)
		{
			listProvider = activeEntry;
			this.list = value;
			scroll.Reset();
			Refresh();
			foreach (UIIconButtonBehavior uIIconButtonBehavior in buttons)
			{
				uIIconButtonBehavior.clickable.SnapToState();
			}
			return;
		}
		Refresh();
	}

	public override void Refresh()
	{
		base.Refresh();
		TabToolEntry tabToolEntry = listProvider;
		// Path labels fill from right to left. The current entry goes in slot 5 in bold at size
		// 16, and its ancestors go in the slots to its left at size 10. For example, B under A
		// fills slot 5 with B and slot 4 with A, the tool's caption goes in slot 3, and slots 2 to
		// 0 are hidden. Slot 0 is left for the tool, so at most five entry levels are shown.
		int num = PathDepth - 1;
		while (tabToolEntry != null && num > 0)
		{
			pathEntries[num].SetActive(true);
			pathEntries[num].SetText(tabToolEntry.caption).SetObject(tabToolEntry);
			pathEntries[num].SetFontSize((num == PathDepth - 1) ? 16 : 10);
			pathEntries[num].SetFontStyle((num == PathDepth - 1) ? TMPro.FontStyles.Bold : TMPro.FontStyles.Normal);
			num--;
			tabToolEntry = tabToolEntry.parent;
		}
		// With no entry at all, the tool's caption takes slot 5 and is bold.
		if (num >= 0)
		{
			pathEntries[num].SetActive(true);
			pathEntries[num].SetText(tool.caption).SetObject(tool);
			pathEntries[num].SetFontSize((num == PathDepth - 1) ? 16 : 10);
			pathEntries[num].SetFontStyle((num == PathDepth - 1) ? TMPro.FontStyles.Bold : TMPro.FontStyles.Normal);
			num--;
			while (num >= 0)
			{
				pathEntries[num].SetActive(false);
				pathEntries[num].SetText(null);
				num--;
			}
		}
		// A null list is passed to the scroll list as zero entries.
		scroll.Refresh(list?.Count ?? 0);
	}

	protected override void Update()
	{
		base.Update();
		bool highlight = false;
		if (tool.activeEntry != null)
		{
			// Checks the children of the active entry's parent, then the children of every
			// ancestor above it, and finally the root entries. The back button is highlighted if
			// any of those has a highlighted global key.
			CheckForHighlight(tool.activeEntry.parent);
		}
		if (highlight)
		{
			if (backHighlight == null)
			{
				// The highlight is created only once and is kept until no highlighted key remains.
				backHighlight = Manager<UIManager>.Instance.AddHighlight("Oct.Tools.Back");
			}
		}
		else if (backHighlight != null)
		{
			Object.Destroy(backHighlight.gameObject);
			backHighlight = null;
		}
		void CheckForHighlight(TabToolEntry entry)
		{
			if (entry != null)
			{
				if (entry.children != null)
				{
					foreach (TabToolEntry child in entry.children)
					{
						if (Manager<UIManager>.Instance.IsHighlighted(child.globalKey))
						{
							highlight = true;
							return;
						}
					}
				}
				CheckForHighlight(entry.parent);
			}
			else
			{
				foreach (TabToolEntry child2 in tool.rootEntries)
				{
					if (Manager<UIManager>.Instance.IsHighlighted(child2.globalKey))
					{
						highlight = true;
						return;
					}
				}
			}
		}
	}
}
