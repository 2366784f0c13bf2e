/// <summary>
/// Reads the pawn and subject from the script context and finds the pawn's opinion of that subject.
/// It stores only the reason inside the opinion's information, under reasonKey, and scores 1. A
/// missing pawn, subject, opinion, information or reason scores 0 and leaves the context untouched.
/// </summary>
public class CastOpinionReasonOctScriptCondition : OctScriptCondition
{
	public CastOpinionReasonOctScriptCondition(OctDatGlobalInitializer initializer) : base(initializer)
	{
	}

	public override float Score(OctScriptContext context)
	{
		Pawn pawn = context.GetValue(this.pawnKey) as Pawn;
		if (pawn != null)
		{
			ISubject subject = context.GetValue(this.subjectKey) as ISubject;
			if (subject != null)
			{
				Opinion opinion = pawn.GetOpinion(subject);
				if (opinion != null && opinion.information != null && opinion.information.reason != null)
				{
					context.SetValue(this.reasonKey, opinion.information.reason);
					return 1f;
				}
			}
		}
		return 0f;
	}

	public string pawnKey = "pawn";

	public string subjectKey = "subject";

	public string reasonKey = "opinion.reason";
}
