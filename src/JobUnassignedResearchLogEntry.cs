/*
 * Logs a pawn losing a job, created by ResearchManager when a living player-faction character no
 * longer holds a job tied to a research skill.
 */
using UnityEngine;

public class JobUnassignedResearchLogEntry : ResearchLogEntry {
  public Pawn pawn { get; private set; }
  public Job job { get; private set; }

  public JobUnassignedResearchLogEntry(Pawn pawn, Job job) {
    this.pawn = pawn;
    this.job = job;
  }

  public JobUnassignedResearchLogEntry(OctSaveInitializer initializer) : base(initializer) {}

  public override string ToString() {
    return DatePrefix() + " " + UIManager.CharacterLink(pawn.character) + " Unassigned from " + UIManager.ColorText(job.name, Color.white);
  }
}
