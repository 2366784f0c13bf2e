/*
 * Logs that a research entry became available to the player kingdom; ResearchManager.Tick creates
 * it when the entry joins the available list, and as an important entry its prefix uses the update
 * color and it counts as unseen.
 */
using UnityEngine;

public class UnlockedResearchLogEntry : ResearchLogEntry {
  public override bool important { get { return true; } }

  public ResearchEntry entry { get; private set; }

  public UnlockedResearchLogEntry(ResearchEntry entry) {
    this.entry = entry;
  }

  public UnlockedResearchLogEntry(OctSaveInitializer initializer) : base(initializer) {}

  public override string ToString() {
    return DatePrefix() + " " + UIManager.ColorText(entry.name, Color.white) + UIManager.ColorText(" Available", ManagerBehavior.Instance.availableResearchColor);
  }

  /// <summary>
  /// Shows the entry's tooltip provider when it has one, otherwise the generic research entry
  /// tooltip.
  /// </summary>
  public override void Tooltip(UIWindowBehavior popup) {
    if (entry.tooltipProvider != null) {
      entry.tooltipProvider.PopulateResearchTooltip(popup, null);
    } else {
      ResearchEntryTooltipWindowContents.InstanceTooltip(popup, entry);
    }
  }
}
