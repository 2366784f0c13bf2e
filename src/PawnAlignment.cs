/// <summary>
/// A pawn's moral alignment; Pawn.AlignmentToValue and AlignmentFromValue map it to and from a
/// value in -1..1.
/// </summary>
public enum PawnAlignment
{
	Evil,
	Neutral,
	Good
}
