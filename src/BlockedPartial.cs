/// <summary>
/// A partial item that blocked a craft job, skipped until the given time.
/// </summary>
public struct BlockedPartial
{
	public Item partial;

	public TimeStamp until;
}
