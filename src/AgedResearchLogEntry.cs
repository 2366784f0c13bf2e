/*
 * Logs that a pawn aged, rendered as the time prefix, the pawn's character link and the word Aged.
 */
using UnityEngine;

public class AgedResearchLogEntry : ResearchLogEntry {
  public Pawn pawn { get; private set; }

  public AgedResearchLogEntry(Pawn pawn) {
    this.pawn = pawn;
  }

  public AgedResearchLogEntry(OctSaveInitializer initializer) : base(initializer) {}

  public override string ToString() {
    return DatePrefix() + " " + UIManager.CharacterLink(pawn.character) + " Aged";
  }
}
