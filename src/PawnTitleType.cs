/// <summary>
/// A pawn's standing in a kingdom, ordered from lowest to highest: callers compare the numbers,
/// so nobles and the ruler (3 and up) show opinion of the ruler and every title from 1 shows
/// obedience.
/// </summary>
public enum PawnTitleType
{
	None = 0,
	Prisoner = 1,
	Serf = 2,
	Noble = 3,
	Ruler = 4
}
