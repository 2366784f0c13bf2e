/*
 * Logs a pawn being given a job; ResearchManager creates these when a character gains a job whose
 * attribute matches some research entry's skill.
 */
using UnityEngine;

public class JobAssignedResearchLogEntry : ResearchLogEntry {
  public Pawn pawn { get; private set; }
  public Job job { get; private set; }

  public JobAssignedResearchLogEntry(Pawn pawn, Job job) {
    this.pawn = pawn;
    this.job = job;
  }

  public JobAssignedResearchLogEntry(OctSaveInitializer initializer) : base(initializer) {}

  public override string ToString() {
    return DatePrefix() + " " + UIManager.CharacterLink(pawn.character) + " Assigned to " + UIManager.ColorText(job.name, Color.white);
  }
}
