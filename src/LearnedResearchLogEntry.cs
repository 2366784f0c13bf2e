/*
 * Logs that a pawn learned a research entry and is marked important, so its time prefix takes the
 * update color and it counts toward the unseen badge in ResearchManager.Tick.
 */
using UnityEngine;

public class LearnedResearchLogEntry : ResearchLogEntry {
  public override bool important { get { return true; } }

  public Pawn pawn { get; private set; }
  public ResearchEntry entry { get; private set; }

  public LearnedResearchLogEntry(Pawn pawn, ResearchEntry entry) {
    this.pawn = pawn;
    this.entry = entry;
  }

  public LearnedResearchLogEntry(OctSaveInitializer initializer) : base(initializer) {}

  public override string ToString() {
    return DatePrefix() + " " + UIManager.CharacterLink(pawn.character) + UIManager.ColorText(" Learned ", ManagerBehavior.Instance.researchedColor) + UIManager.ColorText(entry.name, Color.white);
  }

  /// <summary>
  /// Prefers the entry's own tooltip provider, passing null as its second argument, and falls back
  /// to the generic research entry tooltip when none is set.
  /// </summary>
  public override void Tooltip(UIWindowBehavior popup) {
    if (entry.tooltipProvider != null) {
      entry.tooltipProvider.PopulateResearchTooltip(popup, null);
    } else {
      ResearchEntryTooltipWindowContents.InstanceTooltip(popup, entry);
    }
  }
}
