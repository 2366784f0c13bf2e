/*
 * Post standing on a grid corner between walls. Entering, leaving or moving between corners
 * flattens or unflattens the terrain at the corner and one level above, and marks the corner dirty
 * in PropManager. Removal and moves undo exactly what placement did. For line of sight it lists
 * the walls in all four slots at its corner and the props diagonally around it. It replaces any
 * other corner prop on the same corner.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class WallPostPropActor : CornerPropActor {
    public override bool SnapToSurface {
        get {
            return false;
        }
    }

    public WallPostPropActor(PropType type, int prefab, CornerPos corner, Faction faction) : base(type, prefab, corner, faction) {
        
    }

    public WallPostPropActor(OctSaveInitializer initializer) : base(initializer) {

    }

    protected override void PopulateLineOfSightBlockerList(Actor forActor, List<Actor> blockerList) {

        void AddProp(StepDirection dir)
        {
            // Samples the point half a step from the post along the given diagonal, converted to a
            // tile; unlike the wall lookups below, this passes no actor.
            var blocker = Manager<PathingManager>.Instance.GetProp(null, (TilePos)(pos+PathingManager.DeltaFromStep(dir)*0.5f), BlockingQuery.LineOfSight, true, false, false) as PropActor;
            if(blocker != null) blockerList.Add(blocker);
        }
        
        void AddWall(WallPos.WallSlot slot) {
            var blockingHalfWall = Manager<PropManager>.Instance.WallAt(new WallPos(corner, slot), WallTypes.All, PropState.All);
            if(blockingHalfWall != null) blockerList.Add(blockingHalfWall);
        }

        base.PopulateLineOfSightBlockerList(forActor, blockerList);

        //Add walls to this corner
        AddWall(WallPos.WallSlot.NegX);
        AddWall(WallPos.WallSlot.PosX);
        AddWall(WallPos.WallSlot.NegZ);
        AddWall(WallPos.WallSlot.PosZ);

        //Add diagonal props to the 4 corners
        AddProp(StepDirection.NegXNegZ);
        AddProp(StepDirection.NegXPosZ);
        AddProp(StepDirection.PosXNegZ);
        AddProp(StepDirection.PosXPosZ);
    }

    protected override void AddToWorld() {
        base.AddToWorld();
        Manager<TerrainManager>.Instance.FlattenPoint(corner);
        Manager<TerrainManager>.Instance.FlattenPoint(((TilePos)corner).ClampedAdd(TilePos.StepYPos));
        Manager<PropManager>.Instance.AddDirtyPostCorner(corner);
    }
    
    protected override void RemoveFromWorld() {
        Manager<TerrainManager>.Instance.UnflattenPoint(corner);
        Manager<TerrainManager>.Instance.UnflattenPoint(((TilePos)corner).ClampedAdd(TilePos.StepYPos));
        Manager<PropManager>.Instance.AddDirtyPostCorner(corner);
        base.RemoveFromWorld();
    }

    /// <summary>
    /// Releases the old corner before claiming the new one, and marks both corners dirty.
    /// </summary>
    protected override void MovedCorner(CornerPos from, CornerPos to) {
        Manager<TerrainManager>.Instance.UnflattenPoint(from);
        Manager<TerrainManager>.Instance.UnflattenPoint(((TilePos)from).ClampedAdd(TilePos.StepYPos));
        Manager<PropManager>.Instance.AddDirtyPostCorner(from);
        Manager<TerrainManager>.Instance.FlattenPoint(to);
        Manager<TerrainManager>.Instance.FlattenPoint(((TilePos)to).ClampedAdd(TilePos.StepYPos));
        Manager<PropManager>.Instance.AddDirtyPostCorner(to);
    }

    public virtual bool Replaces(PropActor prop) {
        //Don't place posts over other posts on top of eachother
        if (prop is CornerPropActor cp && cp.corner == corner) {
            return true;
        }

        return false;
    }

    public override void VisitReplaces(Action<PropActor> visitor, PropState state = PropState.PlacedStartedOrCompleted) {
        // Only props found at this post's tile are checked, and of those only corner props on the
        // same corner other than this one are visited.
        Manager<PropManager>.Instance.VisitPropsAt(existingProp => {
            if (existingProp != this) {
                if (existingProp is CornerPropActor cp && cp.corner == corner) {
                    visitor(cp);
                }
            }
        }, tilePos, state);
    }
}
