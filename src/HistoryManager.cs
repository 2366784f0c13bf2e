/*
 * Holds the log of history entries, prunes entries older than HistoryHours in Tick, and passes the
 * count of important unseen entries to a UI updates object. Adding an entry, pruning and selection
 * changes each refresh the history list window when it is open.
 */
using System.Collections.Generic;

public class HistoryManager : Manager<HistoryManager>
{
	[field: OctSaveIgnoreInStartup]
	public List<HistoryEntry> entries { get; private set; } = new List<HistoryEntry> ();

	/// <summary>
	/// Set in BeginInitialization, which must run before Tick uses it.
	/// </summary>
	private UIUpdatesBehavior logUpdates;

	public static int HistoryHours = 24;

	public void AddEntry (HistoryEntry entry) {
		this.entries.Add (entry);
		
		if(Manager<ListsManager>.Instance.listWindow != null) {
			var contents = Manager<ListsManager>.Instance.listWindow.contents as UIHistoryListWindowContents;
			if(contents != null) {
				// The refresh runs only when the open list window shows history contents.
				contents.ResetLogIfNotHovering();
			}
		}
	}

	public override void BeginInitialization ()
	{
		base.BeginInitialization ();

		this.logUpdates = Manager<UIManager>.Instance.AddUpdates ("Oct.UI.Lists.History");
	}

	public override void ResetGame ()
	{
		this.entries.Clear ();
		base.ResetGame ();
	}

	public override void SelectionChanged ()
	{
		base.SelectionChanged ();

		if (Manager<ListsManager>.Instance.listWindow != null) {
			var contents = Manager<ListsManager>.Instance.listWindow.contents as UIHistoryListWindowContents;
			if (contents != null) {
				contents.ResetLog ();
			}
		}
	}

	public override void Tick (float dt)
	{
		base.Tick (dt);

		int unseen = 0;

		bool removed = false;
		// Walks backward so that RemoveAt does not skip the next entry.
		for (int i = this.entries.Count - 1; i >= 0; --i) {
			// An entry expires 60 × HistoryHours seconds after its timestamp, which is 1440 with
			// the default of 24.
			if (Manager<TimeManager>.Instance.seconds >= this.entries [i].time + 60.0f * HistoryManager.HistoryHours) {
				this.entries.RemoveAt (i);
				removed = true;
			} else if (this.entries [i].important && !this.entries [i].seen) {
				// Only entries that survive pruning and are both important and unseen are counted.
				unseen++;
			}
		}

		this.logUpdates.SetCount (unseen);

		// Pruning refreshes the window only when something was removed.
		if (removed && Manager<ListsManager>.Instance.listWindow != null) {
			var contents = Manager<ListsManager>.Instance.listWindow.contents as UIHistoryListWindowContents;
			if (contents != null) {
				contents.ResetLogIfNotHovering ();
			}
		}
	}
}
