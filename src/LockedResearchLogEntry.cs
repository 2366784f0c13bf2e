/*
 * Logs that a research entry stopped being available to the player kingdom; ResearchManager.Tick
 * creates it when an entry leaves its available list, and being important it counts as unseen
 * news.
 */
using UnityEngine;

public class LockedResearchLogEntry : ResearchLogEntry {
  public override bool important { get { return true; } }

  public ResearchEntry entry { get; private set; }

  public LockedResearchLogEntry(ResearchEntry entry) {
    this.entry = entry;
  }

  public LockedResearchLogEntry(OctSaveInitializer initializer) : base(initializer) {}

  public override string ToString() {
    return DatePrefix() + " " + UIManager.ColorText(entry.name, Color.white) + UIManager.ColorText(" Locked", ManagerBehavior.Instance.lockedResearchColor);
  }

  /// <summary>
  /// Uses the entry's tooltip provider when present, otherwise the generic research entry tooltip.
  /// </summary>
  public override void Tooltip(UIWindowBehavior popup) {
    if (entry.tooltipProvider != null) {
      entry.tooltipProvider.PopulateResearchTooltip(popup, null);
    } else {
      ResearchEntryTooltipWindowContents.InstanceTooltip(popup, entry);
    }
  }
}
