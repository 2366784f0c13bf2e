/// <summary>
/// Records a pawn's profession as an adjective and noun tied to a job, in present or past tense
/// depending on current. Hearers' reactions toward the pawn follow their own opinion of the job.
/// Reaction scaling applies only after OutOfDate.
/// </summary>
public class ProfessionInformation : Information
{
    /// <summary>
    /// Public mutable fields, unlike the get-only properties used elsewhere.
    /// </summary>
    public Pawn pawn;
    public string adjective;
    public string noun;
    public Job    job;

    public bool current { get; private set; } = true;

    public void OutOfDate() {
        current = false;
    }
    
    public ProfessionInformation(Pawn pawn, string adjective, string noun, Job job) {
        this.pawn      = pawn;
        this.adjective = adjective;
        this.noun      = noun;
        this.job       = job;

        InformSubjects();
    }
    
    public ProfessionInformation(OctSaveInitializer initializer) : base(initializer) {
        
    }
    
    protected override void VisitSubjects() {
        VisitSubject(pawn);
        VisitSubject(job);
    }

    public override InformationReaction GetInitialReaction(Pawn from, ISubject target) {
        if (target == pawn) {
            var opinion = from.GetOpinion(job);
            // A missing or NoOpinion view of the job gives no reaction. Otherwise the value is
            // scaled by 0.5 * 0.25 = 0.0625 and carries the opinion's information along.
            if (opinion != null && opinion.GetStrength() != Opinion.Strength.NoOpinion) {
                return new InformationReaction(opinion.GetValue(true) * 0.5f * 0.25f, 0f, opinion.information);
            }
        }

        return InformationReaction.None;
    }
    
    public override string GetDetails(Pawn speaker, Pawn listener, OctScriptContext context = null) {
        if (current) {
            return NameVariant(speaker, listener, pawn, "I am a ", "You are a ", "{subject} is a ") + adjective + " " + noun;
        } else {
            return NameVariant(speaker, listener, pawn, "I was a ", "You were a ", "{subject} was a ") + adjective + " " + noun;
        }
    }

    public override Information GetResponse(Pawn speaker, Pawn listener) {
        var s = base.GetResponse(speaker, listener);
            
        Opinion opinion;
        // The listener's own opinion information about the job replaces the base response when it
        // has one.
        if ((opinion = listener.GetOpinion(job)) != null) {
            s             = opinion.information;
        }

        return s;
    }

    public string GetProfession() {
        return adjective + " " + noun;
    }

    /// <summary>
    /// Mirrors OpinionInformation: base scaling only once the information is out of date.
    /// </summary>
    public override void ScaleReaction(ref InformationReaction reaction) {
        if (!current) {
            base.ScaleReaction(ref reaction);
        }
    }
}
