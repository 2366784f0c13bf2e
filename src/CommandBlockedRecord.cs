// this is on actors so that it can be inspected by us or UI or whatever
public struct CommandBlockedRecord
{
	public bool blocked;
	public int code;
	public string reason;	// for example like if a command accepts a target, it could give a custom name like "Waiting on Bob"
	/// <summary>
	/// Defaults to TimeStamp.Zero when no end time is given.
	/// </summary>
	public TimeStamp until;

	public CommandBlockedRecord(int code, string reason = null, TimeStamp? until = null)
	{
		blocked = true;
		this.code = code;
		this.reason = reason;
		this.until = until ?? TimeStamp.Zero;
	}
}
