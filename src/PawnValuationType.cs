/// <summary>
/// A factory base that creates pawn valuations and recognizes ones it already created.
/// </summary>
public abstract class PawnValuationType : OctDatGlobal
{
	public PawnValuationType(OctDatGlobalInitializer initializer) : base(initializer)
	{
	}

	public abstract PawnValuation Instance(Pawn pawn);

	public abstract bool Matches(PawnValuation existing);
}
