/*
 * Props that hang on one side of a wall edge, located by a WallPos. They claim no quarter tiles,
 * take the wallPos of any placement they move to, and re-evaluate the wall prop behind them when
 * they enter or leave the world. When checked for replacement they report only another attachment
 * already on the same wall slot.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class WallAttachedPropActor : PropActor {
    public override bool SnapToSurface {
        get {
            return false;
        }
    }

    public WallPos wallPos { get; private set; }

    public WallAttachedPropActor(PropType type, int prefab, WallPos wallPos, Faction faction) : base(type, prefab, wallPos.pos, wallPos.rot, faction) {
        this.wallPos = wallPos;
    }

    public WallAttachedPropActor(OctSaveInitializer initializer) : base(initializer) {

    }

    /// <summary>
    /// Returning false for every quarter tile means the attachment never claims floor space within
    /// its tile.
    /// </summary>
    public override bool Includes(QtrTilePos qtr) {
        return false;
    }

    protected override Vector3 LineOfSightTarget {
        get {
            // Aims line-of-sight checks at a point a quarter unit along the prop's local forward
            // axis rather than at its origin.
            return LocalToWorld(Vector3.forward * 0.25f);
        }
    }

    protected override void MoveToNewPlacement(PropActor newPlacement) {
        base.MoveToNewPlacement(newPlacement);
        if (newPlacement is WallAttachedPropActor wallAttachedPropActor) {
            this.wallPos = wallAttachedPropActor.wallPos;
        }
    }

    protected override void AddToWorld() {
        base.AddToWorld();
        // WallPropType.ResolutionDescriptor returns "wallAttachment" when it finds an attachment
        // on either face, so the wall behind is re-evaluated after this prop has been added.
        var wall = Manager<PropManager>.Instance.PropCategoryAt(wallPos.wallTilePos, "Oct.Props.Categories.Walls", PropState.All, wallPos.wallYaw);
        wall?.EvaluatePrefab();
    }

    protected override void RemoveFromWorld() {
        var wall = Manager<PropManager>.Instance.PropCategoryAt(wallPos.wallTilePos, "Oct.Props.Categories.Walls", PropState.All, wallPos.wallYaw);
        wall?.EvaluatePrefab();
        base.RemoveFromWorld();
    }

    protected override void PopulateLineOfSightBlockerList(Actor forActor, List<Actor> blockerList) {
        base.PopulateLineOfSightBlockerList(forActor, blockerList);
        var blockingHalfWall = Manager<PathingManager>.Instance.GetProp(forActor, tilePos, BlockingQuery.LineOfSight, true, true, true) as PropActor;
        if(blockingHalfWall != null) blockerList.Add(blockingHalfWall);
    }

    public override void VisitReplaces(Action<PropActor> visitor, PropState state = PropState.PlacedStartedOrCompleted) {
        // The base is not called, so the only prop ever replaced is another attachment at the same
        // wallPos, with this one excluded.
        var replacesAttachment = Manager<PropManager>.Instance.WallAttachmentAt(wallPos, state, this);
        if (replacesAttachment != null) visitor(replacesAttachment);
    }
}
