/// <summary>
/// A base for explaining valuations: it can report a reason text and pass knowledge to a pawn.
/// </summary>
public abstract class PawnValuationReason : OctDatGlobal
{
	public PawnValuationReason(OctDatGlobalInitializer initializer) : base(initializer)
	{
	}

	public abstract void Learned(OctScriptContext context, Pawn by);

	public abstract string Reason(OctScriptContext context);
}
