/*
 * Command bound to one farm tile; it registers itself with the farm on construction and clears
 * that entry on Destroy. The pathing helpers target terrainTile through TerrainManager, while the
 * reference position resolves the tile itself.
 */
using System.Collections.Generic;
using UnityEngine;

public class FarmTileCommand : Command
{
	public FarmZone farm { get; private set; }

	public TilePos tile { get; private set; }

	/// <summary>
	/// Tile offset by TilePos.StepYNeg; every pathing helper except GetPathingTargetRefPos uses it
	/// as its target.
	/// </summary>
	public TilePos terrainTile
	{
		get
		{
			return this.tile + TilePos.StepYNeg;
		}
	}

	public FarmTileCommand(Actor owner, FarmZone farm, TilePos tile) : base(owner)
	{
		this.farm = farm;
		this.tile = tile;
		// Registration pairs with ClearTileCommand in Destroy.
		farm.SetTileCommand(tile, this);
	}

	public FarmTileCommand(OctSaveInitializer initializer) : base(initializer)
	{
	}

	protected override void Destroy()
	{
		this.farm.ClearTileCommand(this.tile, this);
		base.Destroy();
	}

	public bool CanPathTo(Actor actor)
	{
		return Manager<TerrainManager>.Instance.CanPathTo(this.terrainTile, actor, true, false);
	}

	public Vector3 GetPathingTargetRefPos()
	{
		return Manager<PathingManager>.Instance.ResolveNavPos(this.tile, null, BlockingQuery.Pathing);
	}

	public void GetPathingTargetPositions(Actor actor, List<TilePos> positions)
	{
		Manager<TerrainManager>.Instance.GetPathingTargetPositions(this.terrainTile, actor, positions, true, false);
	}

	public bool GetPathingTargetPos(Actor actor, Vector3 from, out Vector3 interactPos, bool firstValid = false)
	{
		return Manager<TerrainManager>.Instance.GetPathingTargetPos(this.terrainTile, actor, from, out interactPos, true, false, firstValid);
	}

	public float GetPathingTargetDistance(Actor actor)
	{
		return Manager<TerrainManager>.Instance.GetPathingTargetDistance(this.terrainTile, actor, true, false);
	}
}
