/*
 * Registers each icon with the command manager unless it is built for defaults.
 */
using UnityEngine;

public class CommandIcon : OctDatGlobal
{
    public string attribute;

    public Texture icon;

	public CommandIcon(OctDatGlobalInitializer initializer) : base(initializer)
	{
        if (!initializer.forDefaults)
        {
		    Manager<CommandManager>.Instance.AddIcon(this);
        }
	}
}
