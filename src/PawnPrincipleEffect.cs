/// <summary>
/// The base type for effects that a principle applies to a pawn and removes from it.
/// </summary>
public abstract class PawnPrincipleEffect : OctDatGlobal
{
	public PawnPrincipleEffect(OctDatGlobalInitializer initializer) : base(initializer)
	{
	}

	public abstract void Apply(Pawn pawn);

	public abstract void Remove(Pawn pawn);
}
