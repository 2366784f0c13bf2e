/// <summary>
/// The UI colour of a status effect's icon: header text, good or bad.
/// </summary>
public enum StatusEffectIconColor
{
	Neutral,
	Good,
	Bad
}
