/*
 * Base for entries in the research log. A new entry stamps the current game time and appends
 * itself to ResearchManager's log, while subclasses supply the text, the tooltip and the
 * importance that colors the time prefix.
 */
using UnityEngine;

public class ResearchLogEntry {
  public TimeStamp timestamp { get; private set; }
  public bool seen { get; private set; }

  public virtual bool important { get { return false; } }

  public ResearchLogEntry() {
    timestamp = Manager<TimeManager>.Instance.seconds;
    Manager<ResearchManager>.Instance.AddResearchLogEntry(this);
  }

  /// <summary>
  /// The save-loading constructor neither stamps the time nor adds the entry to the log.
  /// </summary>
  public ResearchLogEntry(OctSaveInitializer initializer) {}

  public string DatePrefix() {
    // Formats the stamp as two-digit hour and minute, so hour 7 and minute 5 become 07:05.
    return UIManager.ColorText(Manager<TimeManager>.Instance.HourFromTime(timestamp).ToString("00") + ":" + Manager<TimeManager>.Instance.MinuteFromTime(timestamp).ToString("00"), important ? ManagerBehavior.Instance.updateTextColor : ManagerBehavior.Instance.headerTextColor);
  }

  public void Seen() {
    seen = true;
  }

  public virtual void Tooltip(UIWindowBehavior popup) {}

  public virtual void Clicked() {}
}
