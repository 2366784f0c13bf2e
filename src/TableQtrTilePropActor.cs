/*
 * A quarter-tile table with no behavior of its own, which seats recognise by this type.
 */
using UnityEngine;

public class TableQtrTilePropActor : QtrTilePropActor
{
	public TableQtrTilePropActor(PropType type, int prefab, Vector3 pos, int yaw, Faction faction)
		: base(type, prefab, pos, yaw, faction)
	{
	}
	public TableQtrTilePropActor(OctSaveInitializer initializer)
		: base(initializer)
	{
	}
}
