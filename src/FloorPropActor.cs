/*
 * Floor tiles as prop actors. While in the world they are registered with the pathing manager as
 * floor props, and that registration follows tile moves. Placement adds the tile to the home zone
 * and marks both the tile and the tile below as modified for rooms. Removal repeats those room
 * updates unless the prop is a preview. Starting a build and breaking both shift the floor at the
 * tile. Floors do not snap to surfaces and report a fixed walking height just above their own y.
 * They replace any floor or roof on the same tile, and once building has started they block
 * outline and debris queries.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
public class FloorPropActor : PropActor
{
    public override bool SnapToSurface
    {
        get
        {
            return false;
        }
    }

    public FloorPropActor(PropType type, int prefab, Vector3 pos, int rot, Faction faction) : base(type, prefab, pos, rot, faction)
    {
    }

    public FloorPropActor(OctSaveInitializer initializer) : base(initializer)
    {
    }

    public override void Loaded()
    {
        base.Loaded();
        // Only actors loaded into the world are registered again for pathing.
        if (InWorld())
        {
            Manager<PathingManager>.Instance.AddFloorProp(tilePos, this);
        }
    }

    protected override void Placed()
    {
        base.Placed();
        Manager<ZoneManager>.Instance.home.AddTile(tilePos);
        Manager<RoomManager>.Instance.TileModified(tilePos);
        // The tile one below is marked along with this one, the same pair that removal marks.
        Manager<RoomManager>.Instance.TileModified(tilePos + new TilePos(0, -1, 0));
    }

    protected override void BuildStarted()
    {
        base.BuildStarted();
        ManagerBehavior.Instance.FloorShifted(tilePos);
    }

    protected override void Broken(Actor by)
    {
        base.Broken(by);
        ManagerBehavior.Instance.FloorShifted(tilePos);
    }

    protected override void AddToWorld()
    {
        base.AddToWorld();
        Manager<PathingManager>.Instance.AddFloorProp(tilePos, this);
    }

    protected override void RemoveFromWorld()
    {
        // The pathing entry goes first, then room updates, then base removal. Preview floors skip
        // the room updates.
        Manager<PathingManager>.Instance.RemoveFloorProp(tilePos, this);
        if (!preview)
        {
            Manager<RoomManager>.Instance.TileModified(tilePos);
            Manager<RoomManager>.Instance.TileModified(tilePos + new TilePos(0, -1, 0));
        }
        base.RemoveFromWorld();
    }

    protected override void MovedTile(TilePos from, TilePos to)
    {
        base.MovedTile(from, to);
        // Pathing registration moves with the prop: it is taken off the old tile and put on the
        // new one.
        Manager<PathingManager>.Instance.RemoveFloorProp(from, this);
        Manager<PathingManager>.Instance.AddFloorProp(to, this);
    }

    public override BlockingResult IsBlocking(Actor actor, BlockingQuery query, TilePos from, TilePos delta)
    {
        // Once building has started, Outlines and Debris queries report this floor as blocking.
        // Every other query, and any floor whose build has not started, falls through to the base
        // rules.
        switch (buildStarted)
        {
            case true:
                switch (query)
                {
                    case BlockingQuery.Outlines:
                        return new BlockingResult(true, this);
                    case BlockingQuery.Debris:
                        return new BlockingResult(true, this);
                }
                break;
        }
        return base.IsBlocking(actor, query, from, delta);
    }

    protected override void PopulateLineOfSightBlockerList(Actor forActor, List<Actor> blockerList)
    {
        base.PopulateLineOfSightBlockerList(forActor, blockerList);
        {
            // Besides the base blockers, the line-of-sight prop on this tile and the one on the
            // tile below are added, if they are PropActors.
            PropActor prop = Manager<PathingManager>.Instance.GetProp(forActor, tilePos, BlockingQuery.LineOfSight, true, true, true) as PropActor;
            if (prop != null)
            {
                blockerList.Add(prop);
            }
        }{
            PropActor prop = Manager<PathingManager>.Instance.GetProp(forActor, tilePos + TilePos.StepYNeg, BlockingQuery.LineOfSight, true, true, true) as PropActor;
            if (prop != null)
            {
                blockerList.Add(prop);
            }
        }
    }

    public virtual bool Replaces(PropActor prop)
    {
        // Any floor or roof counts, subclasses included; the method is virtual, so derived floors
        // can change the rule.
        return prop is FloorPropActor || prop is RoofPropActor;
    }

    public override void VisitReplaces(Action<PropActor> visitor, PropState state = PropState.PlacedStartedOrCompleted)
    {
        // Visits props in the given state on this tile, skipping this floor itself.
        Manager<PropManager>.Instance.VisitPropsAt((existingProp) =>
        {
            if (existingProp != this && Replaces(existingProp))
            {
                visitor(existingProp);
            }
        }, tilePos, state);
    }

    public override float FloorHeight(Vector3 pos)
    {
        // The x and z of pos are ignored; for example, a floor at y 2 gives 2.0375.
        return this.pos.y + 0.0375f;
    }
}
