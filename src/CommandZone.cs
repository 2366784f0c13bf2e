/*
 * Zone that adds itself to the command manager's zone list when created from a zone type, and
 * removes itself when destroyed.
 */
using UnityEngine;

public class CommandZone : Zone
{
	public CommandType commandType { get; protected set; }

	public CommandZone(ZoneType zoneType) : base(zoneType)
	{
		Manager<CommandManager>.Instance.AddZone(this);
	}

	public CommandZone(OctSaveInitializer initializer) : base(initializer)
	{
	}

	protected override void Destroyed()
	{
		Manager<CommandManager>.Instance.RemoveZone(this);
		base.Destroyed();
	}
}
