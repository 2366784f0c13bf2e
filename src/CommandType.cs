/*
 * Describes one kind of command as global data. It registers with the command manager in PostInit,
 * so it can be looked up by id, name or command class. DataRefKey uses the name.
 */
using System;
using TMPro;

public class CommandType : OctDatGlobal
{
	public CommandType(OctDatGlobalInitializer initializer) : base(initializer)
	{
	}

	public override void PostInit()
	{
		base.PostInit();
		Manager<CommandManager>.Instance.AddType(this);
	}

	public Type DataRefType()
	{
		return typeof(CommandType);
	}

	public string DataRefKey()
	{
		return name;
	}

	public string name;

	public string issueKey;

	public string prioritizeKey;

	public CommandIcon icon;

	public bool commands;

	public bool guestsHelp;

	public bool longCommand;

	public bool hidden;

	public bool lowPriorityWork;

	public ZoneType zoneType;

	public Type zoneClass;

	public Type commandClass;
}
