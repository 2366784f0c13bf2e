/// <summary>
/// Scores 0 only when the context holds a pawn under pawnKey that is a mage. No pawn, or a non-mage
/// pawn, scores 1.
/// </summary>
internal class NotAMageOctScriptCondition : OctScriptCondition
{
	public NotAMageOctScriptCondition(OctDatGlobalInitializer initializer) : base(initializer)
	{
	}

	public override float Score(OctScriptContext context)
	{
		Pawn pawn = context.GetValue(this.pawnKey) as Pawn;
		if (pawn != null)
		{
			if (!pawn.mage)
			{
				return 1f;
			}
			return 0f;
		}
		return 1f;
	}

	public string pawnKey;
}
