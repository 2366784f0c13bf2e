/*
 * Per-tile fire record: a list of FireHandle references plus one FightFireCommand for the tile.
 */
using System.Collections.Generic;

public struct FireTile
{
	public List<FireHandle> handles;

	public FightFireCommand fightCommand;
}
