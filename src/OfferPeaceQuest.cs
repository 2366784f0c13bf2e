public class OfferPeaceQuest : EnvoyQuest
{
	public OfferPeaceQuest(Pawn from, Pawn to, Party executor, DiplomaticAction action)
		: base(from, to, executor, action)
	{
	}

	public OfferPeaceQuest(OctSaveInitializer initializer)
		: base(initializer)
	{
	}

	public override void CastReason()
	{
		Opinion opinion = from.ruler.GetOpinion(to.ruler);
		// A reason is only set when the sender's ruler has an opinion of at least Likes toward
		// the target ruler.
		if (opinion != null && opinion.GetStrength() >= Opinion.Strength.Likes)
		{
			reason = opinion.information.reason;
		}
	}
}
