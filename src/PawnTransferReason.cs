/// <summary>
/// Why a pawn moves to another kingdom, title or party; Pawn.SetTitle words the news by it.
/// </summary>
public enum PawnTransferReason
{
	Joined,
	Captured,
	Serfed,
	Inherited,
	Defected,
	Freed,
	KickedOut,
	Deserted,
	Escaped,
	Founded
}
