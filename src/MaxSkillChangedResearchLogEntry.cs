/*
 * Logs a change to a pawn's maximum level in one skill, keeping both the new value and the signed
 * change so the rendered line shows both.
 */
using UnityEngine;

public class MaxSkillChangedResearchLogEntry : ResearchLogEntry {
  public Pawn pawn { get; private set; }
  public string skill { get; private set; }
  public int value { get; private set; }
  public int delta { get; private set; }

  public MaxSkillChangedResearchLogEntry(Pawn pawn, string skill, int value, int delta) {
    this.pawn = pawn;
    this.skill = skill;
    this.value = value;
    this.delta = delta;
  }

  public MaxSkillChangedResearchLogEntry(OctSaveInitializer initializer) : base(initializer) {}

  public override string ToString() {
    // The format +0;-# gives positive and zero values a plus sign and negatives a minus, so a
    // delta of 2 shows as +2, 0 as +0 and -3 as -3.
    return DatePrefix() + " " + UIManager.CharacterLink(pawn.character) + "'s Max " + UIManager.ColorText(skill, Color.white) + " is " + UIManager.ColorText(value.ToString(), Color.white) + " (" + UIManager.ColorText(delta.ToString("+0;-#"), Color.white) + ")";
  }

  /// <summary>
  /// The skill string is mapped back to a job through CommandManager so the tooltip can show the
  /// pawn's standing in that job.
  /// </summary>
  public override void Tooltip(UIWindowBehavior popup) {
    JobSkillTooltipWindowContents.InstanceTooltip(popup, pawn.character, Manager<CommandManager>.Instance.GetJobFromAttribute(skill));
  }
}
