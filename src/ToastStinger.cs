/// <summary>
/// The music stinger a toast plays when shown; Neutral is the default.
/// </summary>
public enum ToastStinger
{
	Neutral,
	Positive,
	Negative
}
