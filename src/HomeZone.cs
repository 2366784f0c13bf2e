using System;
using UnityEngine;
using UObject = UnityEngine.Object;

/// <summary>
/// Zone whose tiles put out and stop ignoring fires above them.
/// </summary>
public class HomeZone : Zone
{
	public HomeZone(ZoneType type) : base(type)
	{
	}
	public HomeZone(OctSaveInitializer initializer) : base(initializer)
	{
	}

	public override void AddTile(TilePos tile)
	{
		base.AddTile(tile);
		
		// HomeZones make fires go out even when not in range of the subzone
		Manager<FireManager>.Instance.FightFiresAbove(tile);
	}

	public override void RemoveTile(TilePos tile)
	{
		base.RemoveTile(tile);
		Manager<FireManager>.Instance.IgnoreFiresAbove(tile);
	}
}
