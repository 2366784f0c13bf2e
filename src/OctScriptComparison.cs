/// <summary>
/// How a script condition compares a value with its threshold.
/// </summary>
public enum OctScriptComparison
{
	Less,
	LessOrEqual,
	Equal,
	Greater,
	GreaterOrEqual
}
