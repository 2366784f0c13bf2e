/// <summary>
/// Scores 1 when the context pawn belongs to a party with strictly more than size members, so the
/// default of 2 needs three members. Otherwise it scores 0.
/// </summary>
public class PartySizeOctScriptCondition : OctScriptCondition
{
	public PartySizeOctScriptCondition(OctDatGlobalInitializer initializer) : base(initializer)
	{
	}

	public override float Score(OctScriptContext context)
	{
		Pawn pawn = context.GetValue(this.pawnKey) as Pawn;
		if (pawn != null && pawn.party != null && pawn.party.members.Count > this.size)
		{
			return 1f;
		}
		return 0f;
	}

	public string pawnKey = "pawn";

	public int size = 2;
}
