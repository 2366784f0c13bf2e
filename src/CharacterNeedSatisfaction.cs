/// <summary>
/// Four satisfaction levels in order: Subceeded (0), Unmet (1), Met (2) and Exceeded (3).
/// </summary>
public enum CharacterNeedSatisfaction
{
	Subceeded,
	Unmet,
	Met,
	Exceeded
}
