using System;
using TMPro;
using UnityEngine;

/// <summary>
/// Displays the list of commands, objects, machine instructions, and changes to the reference frame that the player has been introduced to.
/// </summary>
public class UILearningListWindowContents : UIWindowContents {
	/// <summary>
	/// The list view.
	/// </summary>
	public UIVerticalScrollList logList { get; private set; }

	/// <summary>
	/// The maximum number of entries on the screen at once.
	/// </summary>
	public const int LogDisplays = 22;
	/// <summary>
	/// The labels containing each learning entry.
	/// </summary>
	public UILabelBehavior[] logDisplays { get; private set; } = new UILabelBehavior[LogDisplays];

	/// <summary>
	/// Fills display slot disp with log entry entryIdx. An entry is marked seen the first time it
	/// is drawn, so scrolling it into view is what counts as seeing it. The stored index lets
	/// DisplayLogTooltip find the entry again.
	/// </summary>
	public void DispLogEntry(int disp, int entryIdx) {
		ResearchLogEntry entry = Manager<ResearchManager>.Instance.researchLog[entryIdx];
		logDisplays[disp].SetText(entry.ToString());
		logDisplays[disp].SetIndex(entryIdx);
		if(!entry.seen) {
			entry.Seen();
		}
	}

    /// <summary>
    /// Index -1 marks an empty slot, so DisplayLogTooltip skips it.
    /// </summary>
    public void DispLogBlank(int disp) {
		logDisplays[disp].SetText("").SetIndex(-1);
	}

	public void DisplayLogTooltip(UIWindowBehavior window) {
		if(UIElementBehavior.current.index != -1) {
			Manager<ResearchManager>.Instance.researchLog[UIElementBehavior.current.index].Tooltip(window);
		}
	}

    protected override void Start() {
		base.Start();
		window.SetSpacing(14);
        window.SetRaycastTarget(false);
		window.SetPadding(new RectOffset(6, 6, 8, 8));
		logList = (UIVerticalScrollList)Manager<UIManager>.Instance.AddVerticalScrollList(
			window,
			LogDisplays,
			DispLogEntry,
			DispLogBlank,
			null,
			true,
			UIVerticalScrollList.Direction.TopToBottom,
			1
		).SetArrowsLeft(true)
		.SetRaycastTarget(false);
		for(int i = 0; i < LogDisplays; i++) {
			logDisplays[i] = (UILabelBehavior)Manager<UIManager>.Instance.AddLabel(logList, "", true)
			.SetAlignment(TextAlignmentOptions.CaplineLeft)
			.SetOverflowMode(TextOverflowModes.Overflow)
			.SetTooltipProvider(DisplayLogTooltip)
			.SetWidth(200);
		}
		// Starts scrolled to the newest entry, which is the last index in the research log.
		logList.EnsureVisible(Manager<ResearchManager>.Instance.researchLog.Count - 1);
		Refresh();
    }

	/// <summary>
	/// Resets the scroll position to the bottom of the list.
	/// </summary>
	public void ResetLogIfNotHovering() {
		if(logList != null && !logList.hovering) {
			logList.EnsureVisible(Manager<ResearchManager>.Instance.researchLog.Count - 1);
		}
		// The rebuild waits for the next Update, so several calls in one frame cause only one
		// Refresh. It is flagged even while hovering, so the content updates without moving the
		// scroll position.
		dirty = true;
	}

    public override void Refresh() {
		base.Refresh();
		logList.Refresh(Manager<ResearchManager>.Instance.researchLog.Count);
	}
	private bool dirty = false;
    protected override void Update() {
        base.Update();
		if(dirty) {
			Refresh();
			dirty = false;
		}
    }
}
