/// <summary>
/// How an ability ended: run to completion or cancelled.
/// </summary>
public enum AbilityResolution
{
	Complete,
	Cancelled
}
