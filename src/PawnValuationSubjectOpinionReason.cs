/// <summary>
/// Explains a valuation by another pawn's opinion of a subject. That pawn is read from the context
/// under pawnKey. A missing pawn or opinion gives null from Reason and does nothing in Learned.
/// Otherwise Learned gives the opinion's information to the learning pawn.
/// </summary>
public class PawnValuationSubjectOpinionReason : PawnValuationReason
{
	public PawnValuationSubjectOpinionReason(OctDatGlobalInitializer initializer) : base(initializer)
	{
	}

	public override void Learned(OctScriptContext context, Pawn by)
	{
		Pawn pawn = context.GetValue(this.pawnKey) as Pawn;
		if (pawn == null)
		{
			return;
		}
		Opinion opinion = pawn.GetOpinion(this.subject);
		if (opinion == null)
		{
			return;
		}
		by.AddInformation(opinion.information, null, null);
	}

	public override string Reason(OctScriptContext context)
	{
		Pawn pawn = context.GetValue(this.pawnKey) as Pawn;
		if (pawn == null)
		{
			return null;
		}
		Opinion opinion = pawn.GetOpinion(this.subject);
		if (opinion == null)
		{
			return null;
		}
		return opinion.ToString();
	}

	public ISubject subject;
	public string pawnKey = "pawn";
}
