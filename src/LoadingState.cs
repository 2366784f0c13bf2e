/// <summary>
/// Loading phases in order: None, Creating, Serializing, Loading, then PostLoading, numbered 0 to
/// 4.
/// </summary>
public enum LoadingState
{
	None,
	Creating,
	Serializing,
	Loading,
	PostLoading
}
