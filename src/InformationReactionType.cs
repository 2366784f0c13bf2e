/// <summary>
/// Three reaction kinds in order: None (0), Initial (1) and Reminder (2).
/// </summary>
public enum InformationReactionType
{
	None,
	Initial,
	Reminder
}
