/// <summary>
/// Looks up the pawn and subject stored in the script context. When the pawn holds an opinion of
/// that subject with information attached, it writes that information under opinionKey and scores
/// 1. A missing pawn, subject, opinion or information scores 0 and writes nothing.
/// </summary>
public class CastOpinionOctScriptCondition : OctScriptCondition
{
	public CastOpinionOctScriptCondition(OctDatGlobalInitializer initializer) : base(initializer)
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
				if (opinion != null && opinion.information != null)
				{
					context.SetValue(this.opinionKey, opinion.information);
					return 1f;
				}
			}
		}
		return 0f;
	}

	public string pawnKey = "pawn";

	public string subjectKey = "subject";

	public string opinionKey = "opinion";
}
