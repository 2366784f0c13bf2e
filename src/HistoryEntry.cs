/*
 * Base for log entries. The game constructor stamps the current time and adds the entry to
 * HistoryManager before any subclass constructor body sets its fields; the save constructor does
 * neither.
 */
using System.Collections.Generic;

public class HistoryEntry
{
	public TimeStamp time { get; private set; }
	
	public bool seen;
	public virtual bool important { get { return false; } }
	
	public void Seen()
	{
		this.seen = true;
	}

	public List<Actor> actors { get; private set; } = new List<Actor>();

	public HistoryEntry (OctSaveInitializer initializer)
	{
	}

	public HistoryEntry () {
		this.time = Manager<TimeManager>.Instance.seconds;
		Manager<HistoryManager>.Instance.AddEntry (this);
	}

	public string DatePrefix() {
		// Renders a zero-padded "HH:MM", e.g. hour 7 and minute 5 as "07:05", coloured by whether
		// the entry is important.
		return UIManager.ColorText(Manager<TimeManager>.Instance.HourFromTime(this.time).ToString("00") + ":" + Manager<TimeManager>.Instance.MinuteFromTime(this.time).ToString("00"), this.important ? ManagerBehavior.Instance.updateTextColor : ManagerBehavior.Instance.headerTextColor);
	}
}
