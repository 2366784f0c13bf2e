using UnityEngine;

public struct CommandStatus
{
	// basically a fancy-pants return struct
	public string status;
	public bool blocked;

	public static CommandStatus None = new CommandStatus();


	public CommandStatus(string status, bool blocked = false)
	{
		// The colour is baked into the text, so blocked status is already rich text when
		// displayed.
		if (blocked)
			status = "<color=#" + ColorUtility.ToHtmlStringRGB(ManagerBehavior.Instance.badUIColor) + ">" + status + "</color>";
		this.status = status;
		this.blocked = blocked;
	}

	// used to aggregate command status
	// it is a list of blockage reasons, so only takes the first non-none one. but keeps people after they are blocked, so they might
	// HAVE a blockage reaason, but overall behavior is not "blocked" (you'd rank them higher than folks who are blocked)
	public static CommandStatus operator |(CommandStatus a, CommandStatus b)
	{
		if (a.blocked)
			return a;
		if (b.blocked)
			return b;
		if (a.status != null)
			return a;
		if (b.status != null)
			return b;
		return None;
	}

	public bool IsNone()
	{
		return status == null;
	}
}
