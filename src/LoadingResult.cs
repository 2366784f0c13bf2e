/// <summary>
/// Loading outcomes in order: InProgress (0), Complete (1) and Failed (2).
/// </summary>
public enum LoadingResult
{
	InProgress,
	Complete,
	Failed
}
