/*
 * Shows the history log in a scroll list of 22 reusable labels, filled by DispLogEntry and blanked
 * by DispLogBlank. FilterLogEntry narrows the log to entries involving a single selected
 * character. The reset methods scroll to the newest entry and set a dirty flag, so the actual
 * Refresh happens once in the next Update.
 */
using System;
using Pixelplacement;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class UIHistoryListWindowContents : UIWindowContents
{
    #region Methods

    public const int LogDisplays = 22;

    public UILabelBehavior[] logDisplays { get; private set; } = new UILabelBehavior[LogDisplays];
    public UIVerticalScrollList logList { get; private set; }

    public void DispLogEntry(int disp, int entryIdx)
    {
        HistoryEntry entry = Manager<HistoryManager>.Instance.entries[entryIdx];

        logDisplays[disp].SetText(entry.ToString());
        logDisplays[disp].SetIndex(entryIdx);
        // Showing an entry in a row marks it as seen.
        entry.Seen();
    }

    public void DispLogBlank(int disp)
    {
        logDisplays[disp].SetText("");
    }

    /// <summary>
    /// Returns true for entries that do not include the actor of the only selected character. With
    /// zero or several selections, or a selection that is not a character, it returns false.
    /// </summary>
    public bool FilterLogEntry(int entryIdx)
    {
        HistoryEntry entry = Manager<HistoryManager>.Instance.entries[entryIdx];
        
        if (Manager<SelectionManager>.Instance.selected.Count == 1 && Manager<SelectionManager>.Instance.GetSelectedCharacter() != null && !entry.actors.Contains(Manager<SelectionManager>.Instance.selected[0].actor))
        {
            return true;
        }

        return false;
    }

    public void ResetLogIfNotHovering()
    {
        // Leaves the scroll position alone while the pointer is over the list, but still marks the
        // log for redraw.
        if (logList != null && !logList.hovering)
        {
            logList.EnsureVisible(Manager<HistoryManager>.Instance.entries.Count - 1);
        }
        dirty = true;
    }

    public void ResetLog()
    {
        if (logList != null)
        {
            logList.EnsureVisible(Manager<HistoryManager>.Instance.entries.Count - 1);
        }
        dirty = true;
    }

    #endregion

    #region Update

    protected override void Start()
    {
        base.Start();

        window.SetSpacing(14f);
        window.SetRaycastTarget(false);
        window.SetPadding(new RectOffset(6, 6, 8, 8));

        logList = (UIVerticalScrollList)Manager<UIManager>.Instance.AddVerticalScrollList(window, LogDisplays, DispLogEntry, DispLogBlank, FilterLogEntry, true).SetArrowsLeft(true).SetRaycastTarget(false);

        for (int i = 0; i < LogDisplays; i++)
        {
            logDisplays[i] = (UILabelBehavior)Manager<UIManager>.Instance.AddLabel(logList, "", true).SetAlignment(TextAlignmentOptions.CaplineLeft).SetOverflowMode(TextOverflowModes.Overflow).SetWidth(200f);
        }

        logList.EnsureVisible(Manager<HistoryManager>.Instance.entries.Count - 1);

        Refresh();
    }

    public override void Refresh()
    {
        base.Refresh();

        logList.Refresh(Manager<HistoryManager>.Instance.entries.Count);
    }

    /// <summary>
    /// Set by the reset methods, so several calls within one frame cost a single Refresh.
    /// </summary>
    private bool dirty = false;

    protected override void Update()
    {
        base.Update();

        if (dirty)
        {
            Refresh();
            dirty = false;
        }
    }

    #endregion
}
