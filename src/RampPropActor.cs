/*
 * Ramp props span a tile and the tile above it, and this actor keeps terrain flattening, pathing
 * registration, ramp slope data and room bookkeeping in step with its lifecycle. AddToWorld,
 * RemoveFromWorld and MovedTile flatten or unflatten the tile above and add or remove the pathing
 * prop. The slope itself (AddRamp/RemoveRamp) exists only once building has started, so
 * BuildStarted, Broken, Loaded and RemoveFromWorld all check buildStarted before touching it.
 * Orientation comes from rot.iyaw, which selects both the pathing ramp values and the walking
 * height in FloorHeight.
 */
using System;
using System.Collections.Generic;
using EPOOutline;
using UnityEngine;

public class RampPropActor : TilePropActor
{
    public override bool SnapToSurface => false;

    /// <summary>
    /// Null when the type is not a RampPropType.
    /// </summary>
    public RampPropType rampType => type as RampPropType;

    public RampPropActor(PropType type, int prefab, Vector3 pos, int rot, Faction faction) : base(type, prefab, pos, rot, faction)
	{
	}

	public RampPropActor(OctSaveInitializer initializer) : base(initializer)
	{
	}

    public override void PostLoad()
	{
		base.PostLoad();

		// Saves at PropManager version 1 or later skip this. For older saves, when the ramp tile
		// and the tile above are in the same room, both tiles are marked modified so RoomManager
		// re-evaluates them.
		if (Manager<PropManager>.Instance.version >= 1)
			return;

		if (Manager<RoomManager>.Instance.GetRoomAt(tilePos)==Manager<RoomManager>.Instance.GetRoomAt(tilePos+TilePos.StepYPos))
		{
			Manager<RoomManager>.Instance.TileModified(tilePos);
			Manager<RoomManager>.Instance.TileModified(tilePos+TilePos.StepYPos);
		}
	}

	protected override void MovedTile(TilePos from, TilePos to)
	{
		base.MovedTile(from, to);
		// The flattened tile is the one above the ramp, so both moves shift by one step in Y,
		// while pathing registration stays on the ramp tile itself.
		Manager<TerrainManager>.Instance.UnflattenTile(from + TilePos.StepYPos);
		Manager<TerrainManager>.Instance.FlattenTile(to + TilePos.StepYPos);
		Manager<PathingManager>.Instance.RemoveProp(from, this);
		Manager<PathingManager>.Instance.AddProp(to, this);
	}

	public override bool Replaces(PropActor prop)
	{
		// Only roofs and floors on the tile directly above are claimed here, and everything else
		// is left to the base rule.
		if(prop.tilePos==tilePos+TilePos.StepYPos)
		{
			if (prop is RoofPropActor)
				return true;
			if (prop is FloorPropActor)
				return true;
		}
		return base.Replaces(prop);
	}

	public override void VisitReplaces(Action<PropActor> visitor, PropState state = PropState.PlacedStartedOrCompleted)
	{
		base.VisitReplaces(visitor, state);
		// The base visit covers the ramp's own tile. This adds props on the tile above that
		// Replaces accepts, skipping the ramp itself.
		Manager<PropManager>.Instance.VisitPropsAt(delegate(PropActor existingProp)
		{
			if (existingProp != this && Replaces(existingProp))
			{
				visitor(existingProp);
			}
		}, tilePos + TilePos.StepYPos, state);
	}

	protected virtual void AddRamp()
	{
		// Each of the four yaws passes its own pair of values to SetHighCorners and AddRamp. Any
		// other yaw registers nothing, and RemoveRamp resets the corners to 0.
		if(rot.iyaw==0)
		{
			Manager<PathingManager>.Instance.SetHighCorners(tilePos,240);
			Manager<PathingManager>.Instance.AddRamp(tilePos,8);
		}
		else if(rot.iyaw==90)
		{
			Manager<PathingManager>.Instance.SetHighCorners(tilePos,204);
			Manager<PathingManager>.Instance.AddRamp(tilePos,2);
		}
		else if(rot.iyaw==180)
		{
			Manager<PathingManager>.Instance.SetHighCorners(tilePos,15);
			Manager<PathingManager>.Instance.AddRamp(tilePos,4);
		}
		else if(rot.iyaw==270)
		{
			Manager<PathingManager>.Instance.SetHighCorners(tilePos,51);
			Manager<PathingManager>.Instance.AddRamp(tilePos,1);
		}
	}

	protected virtual void RemoveRamp()
	{
		Manager<PathingManager>.Instance.RemoveRamp(tilePos);
		Manager<PathingManager>.Instance.SetHighCorners(tilePos,0);
	}

    public override void Loaded()
    {
        base.Loaded();
		// Pathing entries are re-added on load, but the slope is re-added only if building had
		// started, matching where BuildStarted adds it.
		if (InWorld())
		{
			Manager<PathingManager>.Instance.AddProp(tilePos, this);
			if(buildStarted)
				AddRamp();
		}
    }

	protected override void AddToWorld()
	{
		base.AddToWorld();
		Manager<TerrainManager>.Instance.FlattenTile(tilePos + TilePos.StepYPos);
		Manager<PathingManager>.Instance.AddProp(tilePos, this);
	}

	protected override void Placed()
	{
		base.Placed();
		Manager<ZoneManager>.Instance.home.AddTile(tilePos);
		Manager<ItemManager>.Instance.VisitAt(tilePos, delegate(ItemActor actor)
		{
			actor.UpdateStorageState();
		});
		Manager<RoomManager>.Instance.TileModified(tilePos);
		Manager<RoomManager>.Instance.TileModified(tilePos+TilePos.StepYPos);
	}

	protected override void BuildStarted()
	{
		base.BuildStarted();
		ManagerBehavior.Instance.FloorShifted(tilePos);
		ManagerBehavior.Instance.FloorShifted(tilePos+new TilePos(0,1,0));
		Manager<PathingManager>.Instance.CellBlockedChanged(tilePos);
		// The floor shifts and blocked-cell update run before the slope is registered.
		AddRamp();
	}

	protected override void Broken(Actor by)
	{
		// The slope is removed before base.Broken runs, and only if it was ever added.
		if(buildStarted)
			RemoveRamp();
	
		base.Broken(by);
		ManagerBehavior.Instance.FloorShifted(tilePos);
		ManagerBehavior.Instance.FloorShifted(tilePos+new TilePos(0,1,0));
		Manager<PathingManager>.Instance.CellBlockedChanged(tilePos);
	}

	protected override void RemoveFromWorld()
	{
		// This cleanup runs before base.RemoveFromWorld. Previews only undo the flattening and the
		// pathing prop, because they never had the slope, storage updates or room changes applied.
		Manager<TerrainManager>.Instance.UnflattenTile(tilePos + TilePos.StepYPos);
		Manager<PathingManager>.Instance.RemoveProp(tilePos, this);
		if(!preview)
		{
			if(buildStarted)
				RemoveRamp();
			Manager<ItemManager>.Instance.VisitAt(tilePos, delegate(ItemActor actor)
			{
				actor.UpdateStorageState();
			});
			Manager<RoomManager>.Instance.TileModified(tilePos);
			Manager<RoomManager>.Instance.TileModified(tilePos + TilePos.StepYPos);
		}

		base.RemoveFromWorld();
	}

	public override BlockingResult IsBlocking(Actor actor, BlockingQuery query, TilePos from, TilePos delta)
	{
		// Line of sight looking out from the tile above passes clear, and from anywhere else it
		// falls through to the base test.
		if (query==BlockingQuery.LineOfSight)
		{
			if (from == tilePos + TilePos.StepYPos)
				return BlockingResult.Clear;
		}
		else if(query==BlockingQuery.Indoors)
		{
			// Before building starts, indoor tests pass. After that, any step with a Y change is
			// blocked while level steps pass.
			if (buildStarted)
			{
				if (delta.y!=0)
					return new BlockingResult(true,this);
				return BlockingResult.Clear;
			}
			return BlockingResult.Clear;
		}
		else if(query==BlockingQuery.RoomBoundary)
		{
			// Room boundaries block vertical steps whether or not building has started.
			if(delta.y!=0)
				return new BlockingResult(true,this);
			return BlockingResult.Clear;
		}
		else if(query==BlockingQuery.Debris)
		{
			if(buildStarted)
				return new BlockingResult(true,this);
		}
		return base.IsBlocking(actor, query, from, delta);
	}

	public override float FloorHeight(Vector3 pos)
	{
		
		// Height changes linearly across the tile, plus a fixed 0.1. For example, yaw 0 on a tile
		// at y 2, z 3 with pos.z 3.25 gives 1 - 0.25 + 0.1 + 2 = 2.85, while yaw 180 at the same
		// point gives 0.25 + 0.1 + 2 = 2.35. Unlisted yaws return the flat tile height.
		if(rot.iyaw==0)
			return 1-(pos.z-tilePos.z)+0.1f+tilePos.y;

		else if(rot.iyaw==90)
			return 1-(pos.x-tilePos.x)+0.1f+tilePos.y;

		else if(rot.iyaw==180)
			return (pos.z-tilePos.z)+0.1f+tilePos.y;

		else if(rot.iyaw==270)
			return (pos.x-tilePos.x)+0.1f+tilePos.y;
		return tilePos.y;
	}

	protected override void PopulateLineOfSightBlockerList(Actor forActor, List<Actor> blockerList)
	{
		base.PopulateLineOfSightBlockerList(forActor, blockerList);

		// Floors on the four horizontal neighbours of the tile above are added as blockers, each
		// only when GetProp returns a FloorPropActor.
		FloorPropActor floor;
		floor = Manager<PathingManager>.Instance.GetProp(forActor, tilePos + TilePos.StepYPos + TilePos.StepZPos, BlockingQuery.LineOfSight, true, true, true) as FloorPropActor;
		if (floor != null)
		{
			blockerList.Add(floor);
		}

		floor = Manager<PathingManager>.Instance.GetProp(forActor, tilePos + TilePos.StepYPos + (TilePos.StepZNeg), BlockingQuery.LineOfSight, true, true, true) as FloorPropActor;
		if (floor != null)
		{
			blockerList.Add(floor);
		}

		floor = Manager<PathingManager>.Instance.GetProp(forActor, tilePos + TilePos.StepYPos + TilePos.StepXPos, BlockingQuery.LineOfSight, true, true, true) as FloorPropActor;
		if (floor != null)
		{
			blockerList.Add(floor);
		}

		floor = Manager<PathingManager>.Instance.GetProp(forActor, tilePos + TilePos.StepYPos + (TilePos.StepXNeg), BlockingQuery.LineOfSight, true, true, true) as FloorPropActor;
		if (floor != null)
		{
			blockerList.Add(floor);
		}
	}
}
