/// <summary>
/// Records a pawn's race, the type of its character. It is filed directly with the pawn rather than
/// through InformSubjects. Other hearers react toward the pawn through their opinion of that type,
/// and the reaction is never rescaled.
/// </summary>
public class RaceInformation : Information
{
    public Pawn pawn { get; private set; }
    
    public RaceInformation(Pawn pawn) {
        this.pawn = pawn;
        
        // Added only to the pawn itself.
        pawn.AddInformation(this, null);
    }
    
    public RaceInformation(OctSaveInitializer initializer) : base(initializer) {
        
    }
    
    protected override void VisitSubjects() {
        VisitSubject(pawn);
        VisitSubject(pawn.character.type);
    }

    public override InformationReaction GetInitialReaction(Pawn from, ISubject target) {
        if (from != pawn && target == pawn) {
            var val = from.GetOpinionValue(pawn.character.type, false);
            // The hearer's opinion of the race is shaped by OctoberMath.PosNegNormPow with
            // exponent 2, then halved.
            return new InformationReaction(OctoberMath.PosNegNormPow(val, 2f) * 0.5f, 0f);
        }

        return InformationReaction.None;
    }
    
    public override string GetDetails(Pawn speaker, Pawn listener, OctScriptContext context = null) {
        string s = null;

        if (speaker == pawn) {
            s = "I am " + pawn.character.type.name;
        } else if (listener == pawn) {
            s = "You are " + pawn.character.type.name;
        } else {
            s = pawn.GetName() + " is " + pawn.character.type.name;
        }

        return s;
    }

    public override Information GetResponse(Pawn speaker, Pawn listener) {
        if (listener != null)
            return ChooseResponseBetweenTwoSubjects(listener, pawn.character.type, pawn);
        return base.GetResponse(speaker, listener);
    }

    /// <summary>
    /// Empty override, so the base scaling never runs for race information.
    /// </summary>
    public override void ScaleReaction(ref InformationReaction reaction) {
    }
}
