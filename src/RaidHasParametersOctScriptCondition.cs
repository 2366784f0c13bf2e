/// <summary>
/// Checks the raid quest of the context pawn's party against each required flag. A set flag demands
/// that the raid has that feature, while a cleared flag demands nothing. It scores 1 only when
/// every demand holds. No pawn, party or raid quest scores 0, and the conquering demand is skipped
/// when the raid has no raid action.
/// </summary>
public class RaidHasParametersOctScriptCondition : OctScriptCondition
{
	public RaidHasParametersOctScriptCondition(OctDatGlobalInitializer initializer) : base(initializer)
	{
	}

	public override float Score(OctScriptContext context)
	{
		Pawn pawn = context.GetValue(this.pawnKey) as Pawn;
		if (pawn != null && pawn.party != null)
		{
			RaidQuest raidQuest = pawn.party.quest as RaidQuest;
			if (raidQuest != null)
			{
				if (this.conquering && raidQuest.raidAction != null && !raidQuest.raidAction.conquering)
				{
					return 0f;
				}
				if (this.catapults && !raidQuest.catapults)
				{
					return 0f;
				}
				if (this.fireArrows && !raidQuest.fireArrows)
				{
					return 0f;
				}
				if (this.grapplingHooks && !raidQuest.grapplingHooks)
				{
					return 0f;
				}
				return 1f;
			}
		}
		return 0f;
	}

	public bool conquering;

	public bool catapults;

	public bool fireArrows;

	public bool grapplingHooks;

	public string pawnKey = "pawn";
}
