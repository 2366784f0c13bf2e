/*
 * Stores that a pawn inspired a job, tells the subjects and nearby pawns at construction, and
 * rates the news by opinion of the job. It is remembered for half as long as the default.
 */
using UnityEngine;

public class InspiredInformation : Information
{
	public PawnContext inspirer { get; private set; }
	public Job job { get; private set; }

	public InspiredInformation(PawnContext inspirer, Job job)
	{
		this.inspirer = inspirer;
		this.job = job;

		InformSubjects();
		// The nearby pawns are told without a speaker, so no reason and no Hear call follow.
		InformNearby(inspirer.pawn, spoken: false);
	}

	public InspiredInformation(OctSaveInitializer initializer) : base(initializer) { }

	protected override void VisitSubjects()
	{
		VisitContextSubject(inspirer);
		VisitSubject(job);
	}

	public static InformationReaction GetReaction(Pawn from, ISubject target, PawnContext inspirer, Job job)
	{
		// Target and inspirer are ignored, so every subject gets half of the pawn's opinion of the
		// job; for example, an opinion of 0.6 gives 0.3.
		return new InformationReaction(from.GetOpinionValue(job) * 0.5f);
	}

	public override float MemoryDurationMultiplier(Pawn to) 
	{
		return 0.5f;
	}

	public override InformationReaction GetInitialReaction(Pawn from, ISubject target)
	{
		return InspiredInformation.GetReaction(from, target, this.inspirer, this.job);
	}

	public override string GetDetails(Pawn speaker, Pawn listener, OctScriptContext context = null)
	{
		return NameVariant(speaker, listener, inspirer.pawn, "I", "You") + " inspired " + job.name + ".";
	}
}
