/// <summary>
/// Three values in order: Yes (0), No (1) and AwayFromHome (2).
/// </summary>
public enum Ignored
{
	Yes,
	No,
	AwayFromHome
}
