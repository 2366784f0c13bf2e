/*
 * Records that a pawn gained an ability. The base constructor stamps the time, and the entry
 * renders as a time prefix, the pawn's character link and the ability name in white.
 */
using UnityEngine;

public class AbilityLearnedSkillResearchLogEntry : ResearchLogEntry {
  public Pawn pawn { get; private set; }
  public AbilityType ability { get; private set; }

  public AbilityLearnedSkillResearchLogEntry(Pawn pawn, AbilityType ability) {
    this.pawn = pawn;
    this.ability = ability;
  }

  public AbilityLearnedSkillResearchLogEntry(OctSaveInitializer initializer) : base(initializer) {}

  public override string ToString() {
    return DatePrefix() + " " + UIManager.CharacterLink(pawn.character) + " Gained the " + UIManager.ColorText(ability.name, Color.white) + " Ability";
  }
}
