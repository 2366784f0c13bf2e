/// <summary>
/// Three log kinds in order: None (0), Added (1) and Removed (2).
/// </summary>
public enum Log
{
	None,
	Added,
	Removed
}
