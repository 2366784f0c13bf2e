/*
 * Roof tiles keep their own auto-chosen prefabs and those of neighbouring roofs consistent, and
 * act as a floor for pathing. EvaluateNeighbors runs after construction, prefab choice, rotation,
 * moves and removal. It re-evaluates each non-manual, resolved roof among the eight surrounding
 * tiles and recurses from each one it touches. The roof registers itself as a floor prop on its
 * tile with PathingManager and marks its tile and the tile below as modified for RoomManager.
 */
using System.Collections.Generic;
using EPOOutline;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.PostProcessing;

public class RoofPropActor : TilePropActor
{
	public RoofPropType roofType => type as RoofPropType;

	public override bool SnapToSurface => false;

	public override void PrefabChosen (string name, object prefab)
	{
		base.PrefabChosen (name, prefab);
		EvaluateNeighbors (tilePos);
	}

	public override void Rotate ()
	{
		base.Rotate ();
		EvaluateNeighbors (tilePos);
	}

	public RoofPropActor(PropType type, int prefab, Vector3 pos, int rot, Faction faction) : base(type, prefab, pos, rot, faction)
	{
		EvaluateNeighbors(tilePos);
	}

	public void EvaluateNeighbors (TilePos tile)
	{
		// Roofs are found in any state and yaw. Manual roofs and roofs with prefab -1 are left
		// alone, and the recursion also stops there.
		void EvaluateNeighbor (TilePos neiTile)
		{
			RoofPropActor prop = Manager<PropManager>.Instance.PropCategoryAt(neiTile, "Oct.Props.Categories.Roofs", PropState.All, PropYaw.Any) as RoofPropActor;
			if (prop != null && !prop.manual && prop.prefab != -1)
			{
				prop.EvaluatePrefab();
				prop.EvaluateNeighbors(neiTile);
			}
		}

		EvaluateNeighbor(tile + TilePos.StepXPos);
        EvaluateNeighbor(tile + TilePos.StepXNeg);
        EvaluateNeighbor(tile + TilePos.StepZPos);
        EvaluateNeighbor(tile + TilePos.StepZNeg);
        // The diagonals are covered along with the four edge neighbours, all at the same level.
        EvaluateNeighbor(tile + TilePos.StepXPos + TilePos.StepZPos);
        EvaluateNeighbor(tile + TilePos.StepXPos + TilePos.StepZNeg);
        EvaluateNeighbor(tile + TilePos.StepXNeg + TilePos.StepZPos);
        EvaluateNeighbor(tile + TilePos.StepXNeg + TilePos.StepZNeg);
	}


    public RoofPropActor(OctSaveInitializer initializer) : base(initializer)
	{
	}

	public override void Loaded()
	{
		base.Loaded();
		if (InWorld())
		{
			Manager<PathingManager>.Instance.AddFloorProp(tilePos, this);
		}
	}

	protected override void Moved(Vector3 from, Vector3 to)
	{
		TilePos fromTile = from;
		TilePos toTile = to;

		// Old neighbours are re-evaluated before base.Moved and new ones after it, with the roof's
		// own prefab last. A move within one tile only re-evaluates the roof's own prefab.
		if (fromTile != toTile)
			EvaluateNeighbors (fromTile);

		base.Moved(from, to);

		if (fromTile != toTile)
			EvaluateNeighbors (toTile);

		EvaluatePrefab();
	}

	protected override void MovedTile(TilePos from, TilePos to)
	{
		base.MovedTile(from, to);
		Manager<PathingManager>.Instance.RemoveFloorProp(from, this);
		Manager<PathingManager>.Instance.AddFloorProp(to, this);
	}

	public override float FloorHeight(Vector3 pos)
	{
		// The sample position is ignored, so the whole tile is flat at the roof's y plus 0.6.
		return this.pos.y + 0.6f;
	}
	
	public override bool Replaces(PropActor prop)
	{
		// Tile props whose type sets overlapRoofs are never replaced. FloorPropActor is claimed
		// only when it is not a TilePropActor, and everything else goes to the base rule.
		TilePropActor tileProp = prop as TilePropActor;
		if (tileProp != null)
		{
			if(tileProp.type.overlapRoofs)
				return false;
		}
		else if(prop is FloorPropActor)
		{
			return true;
		}
		return base.Replaces(prop);
	}

	protected override void Placed()
	{
		base.Placed();
		Manager<RoomManager>.Instance.TileModified(tilePos);
		Manager<RoomManager>.Instance.TileModified(tilePos + new TilePos(0,-1,0));
	}

	protected override void AddToWorld()
	{
		base.AddToWorld();
		Manager<PathingManager>.Instance.AddFloorProp(tilePos, this);
	}

	protected override void RemoveFromWorld()
	{
		Manager<PathingManager>.Instance.RemoveFloorProp(tilePos, this);
		if(!preview)
		{
			Manager<RoomManager>.Instance.TileModified(tilePos);
			Manager<RoomManager>.Instance.TileModified(tilePos + new TilePos(0,-1,0));
		}
		// Neighbours are re-evaluated before base removal, and this happens for previews too.
		EvaluateNeighbors(tilePos);
		base.RemoveFromWorld();
	}

	public override BlockingResult IsBlocking(Actor actor, BlockingQuery query, TilePos from, TilePos delta)
	{
		// Once building has started, pathing queries get the float-valued BlockingResult of 5.0
		// instead of the base answer. Other queries, and roofs whose building has not started, use
		// the base test.
		if (buildStarted && query == BlockingQuery.Pathing)
			return new BlockingResult(5.0f,this);

		return base.IsBlocking(actor, query, from, delta);
	}
	
	protected override void PopulateLineOfSightBlockerList(Actor forActor, List<Actor> blockerList)
	{
		base.PopulateLineOfSightBlockerList(forActor, blockerList);

		PropActor under;
		// The prop under the roof, as GetProp returns it for line of sight, is added as a blocker
		// when present.
		under = Manager<PathingManager>.Instance.GetProp(forActor, tilePos + TilePos.StepYNeg, BlockingQuery.LineOfSight, true, true, true) as PropActor;
		if (under != null)
		{
			blockerList.Add(under);
		}
	}
}

public class RoofPropBehavior : PropBehavior
{
	public TilePos from;
	public TilePos to;
	public Mesh mesh { get; private set; }


	public void SetupMesh()
	{
	}
}
