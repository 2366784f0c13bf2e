/*
 * Records that a ruler assigned a job to a pawn, informing the pawn's context subjects and the job
 * itself. Reactions come only from the assigned pawn's opinion of that job. Each reaction carries
 * that opinion's source information along with it.
 */
using UnityEngine;

public class AssignedJobInformation : Information
{
    public PawnContext pawn { get; private set; }

    public Job job { get; private set; }

    public AssignedJobInformation(PawnContext pawn, Job job)
    {
        this.pawn = pawn;
        this.job = job;
        InformSubjects();
    }

    public AssignedJobInformation(OctSaveInitializer initializer) : base(initializer)
    {
    }

    protected override void VisitSubjects()
    {
        VisitContextSubject(pawn);
        VisitSubject(job);
    }

    public override InformationReaction GetInitialReaction(Pawn from, ISubject target)
    {
        if (from == pawn.pawn)
        {
            // The assignee's feeling toward its ruler and kingdom follows its opinion of the job,
            // with dislike weighted twice as heavily as liking. An opinion of 0.8 gives 0.2; an
            // opinion of -0.8 gives -0.4.
            var opinion = from.GetOpinion(job);
            if (opinion != null)
            {
                var opinionValue = opinion.GetValue();
                if (opinionValue > 0.0f)
                    opinionValue *= 0.25f;
                else
                    opinionValue *= 0.5f;
                if (target == pawn.ruler)
                {
                    return new InformationReaction(opinionValue, information: opinion.information);
                }
                
                if (target == pawn.kingdom)
                {
                    return new InformationReaction(opinionValue, information: opinion.information);
                }
            }
        }
        else if (from == pawn.ruler)
        {
            // The ruler reads the assignee's opinion, not its own, and only a pleased assignee
            // counts. An opinion of 0.8 gives 0.1; a displeased assignee gives the ruler nothing.
            var opinion = pawn.pawn.GetOpinion(job);
            if (opinion != null)
            {
                float opinionValue = opinion.GetValue();
                if (opinionValue > 0.0f)
                {
                    opinionValue *= 0.125f;
                    if (target == pawn.ruler)
                    {
                        return new InformationReaction(opinionValue, information: opinion.information);
                    }
                    
                    if (target == pawn.kingdom)
                    {
                        return new InformationReaction(opinionValue, information: opinion.information);
                    }
                }
            }
        }
        
        return InformationReaction.None;
    }

    public override float MemoryDurationMultiplier(Pawn to)
    {
        return 0.5f;
    }

    public override string GetDetails(Pawn speaker, Pawn listener, OctScriptContext context = null)
    {
        return NameVariant(speaker, listener, pawn.ruler, "I", "You", "{subject}") + 
               " assigned " +
               job.name +
               " to " +
               NameVariant(speaker, listener, pawn.pawn, "me", "you", "{subject}");
    }
}
