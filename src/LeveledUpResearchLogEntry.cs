/*
 * Logs a pawn leveling up, rendered as the time prefix, the pawn's character link and Leveled up.
 */
using UnityEngine;

public class LeveledUpResearchLogEntry : ResearchLogEntry {
  public Pawn pawn { get; private set; }

  public LeveledUpResearchLogEntry(Pawn pawn) {
    this.pawn = pawn;
  }

  public LeveledUpResearchLogEntry(OctSaveInitializer initializer) : base(initializer) {}

  public override string ToString() {
    return DatePrefix() + " " + UIManager.CharacterLink(pawn.character) + " Leveled up";
  }
}
