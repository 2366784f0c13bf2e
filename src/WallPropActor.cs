/*
 * Wall segment on one grid edge: the edge shared with the tile at -X for yaws of 90 or 270, and
 * the edge shared with the tile at -Z otherwise. Entering or leaving the world, moving and
 * rotating all go through DirtyDependencies, which marks nearby roofs, carpets and post corners
 * and flattens or unflattens terrain along the wall. Placement blocks the edge in pathing and
 * notifies rooms on both sides. Removal undoes this and destroys attachments on either face. Short
 * walls stay clear for several blocking queries.
 */
using System;
using UnityEngine;

public class WallPropActor : PropActor {
    public override bool SnapToSurface {
        get {
            return false;
        }
    }

    public WallPropType wallType => this.type as WallPropType;

    /// <summary>
    /// Yaws matching PropYaw.NinetyOrTwoSeventy put the wall on the edge shared with the tile at
    /// -X; all other yaws use the edge shared with the tile at -Z.
    /// </summary>
    public static bool OnX(int yaw) {
        return PropManager.IsPropYaw(yaw, PropYaw.NinetyOrTwoSeventy);
    }

    public WallPropActor(PropType type, int prefab, Vector3 pos, int yaw, Faction faction) : base(type, prefab, pos, yaw, faction) {

    }

    public WallPropActor(OctSaveInitializer initializer) : base(initializer) {

    }

    /// <summary>
    /// Call with flatten true for the position being taken and false for the one being left, so
    /// every flatten is paired with an unflatten at the same tile and yaw. For an X-edge wall at
    /// tile (x,y,z), it unresolves roofs on tile and tile-X and carpets on the six tiles at x and
    /// x-1 for z-1 to z+1. It dirties post corners (x,y,z) and (x,y,z+1) and changes terrain at
    /// tile, tile+Z and both one level up; the Z branch swaps the axes.
    /// </summary>
    private void DirtyDependencies(TilePos tile, int yaw, bool flatten) {
        if (OnX(yaw)) {
            Manager<PropManager>.Instance.UnresolveResolvables("Oct.Props.Categories.Roofs", tile);
            Manager<PropManager>.Instance.UnresolveResolvables("Oct.Props.Categories.Roofs", tile + TilePos.StepXNeg);
            Manager<PropManager>.Instance.UnresolveResolvables("Oct.Props.Categories.Carpets", tile + TilePos.StepZPos);
            Manager<PropManager>.Instance.UnresolveResolvables("Oct.Props.Categories.Carpets", tile);
            Manager<PropManager>.Instance.UnresolveResolvables("Oct.Props.Categories.Carpets", tile + TilePos.StepZNeg);
            Manager<PropManager>.Instance.UnresolveResolvables("Oct.Props.Categories.Carpets", tile + TilePos.StepXNegZPos);
            Manager<PropManager>.Instance.UnresolveResolvables("Oct.Props.Categories.Carpets", tile + TilePos.StepXNeg);
            Manager<PropManager>.Instance.UnresolveResolvables("Oct.Props.Categories.Carpets", tile + TilePos.StepXNegZNeg);

            Manager<PropManager>.Instance.AddDirtyPostCorner((CornerPos)new Vector3(tile.x, tile.y, tile.z));
            Manager<PropManager>.Instance.AddDirtyPostCorner((CornerPos)new Vector3(tile.x, tile.y, tile.z + 1));

            if (flatten) {
                Manager<TerrainManager>.Instance.FlattenPoint(tile);
                Manager<TerrainManager>.Instance.FlattenPoint(tile.ClampedAdd(TilePos.StepZPos));
                Manager<TerrainManager>.Instance.FlattenPoint(tile.ClampedAdd(TilePos.StepYPos));
                Manager<TerrainManager>.Instance.FlattenPoint(tile.ClampedAdd(TilePos.StepYPos).ClampedAdd(TilePos.StepZPos));
            } else {
                Manager<TerrainManager>.Instance.UnflattenPoint(tile);
                Manager<TerrainManager>.Instance.UnflattenPoint(tile.ClampedAdd(TilePos.StepZPos));
                Manager<TerrainManager>.Instance.UnflattenPoint(tile.ClampedAdd(TilePos.StepYPos));
                Manager<TerrainManager>.Instance.UnflattenPoint(tile.ClampedAdd(TilePos.StepYPos).ClampedAdd(TilePos.StepZPos));
            }
        } else {
            Manager<PropManager>.Instance.UnresolveResolvables("Oct.Props.Categories.Roofs", tile);
            Manager<PropManager>.Instance.UnresolveResolvables("Oct.Props.Categories.Roofs", tile + TilePos.StepZNeg);
            Manager<PropManager>.Instance.UnresolveResolvables("Oct.Props.Categories.Carpets", tile + TilePos.StepXPos);
            Manager<PropManager>.Instance.UnresolveResolvables("Oct.Props.Categories.Carpets", tile);
            Manager<PropManager>.Instance.UnresolveResolvables("Oct.Props.Categories.Carpets", tile + TilePos.StepXNeg);
            Manager<PropManager>.Instance.UnresolveResolvables("Oct.Props.Categories.Carpets", tile + TilePos.StepXPosZNeg);
            Manager<PropManager>.Instance.UnresolveResolvables("Oct.Props.Categories.Carpets", tile + TilePos.StepZNeg);
            Manager<PropManager>.Instance.UnresolveResolvables("Oct.Props.Categories.Carpets", tile + TilePos.StepXNegZNeg);

            Manager<PropManager>.Instance.AddDirtyPostCorner((CornerPos)new Vector3(tile.x, tile.y, tile.z));
            Manager<PropManager>.Instance.AddDirtyPostCorner((CornerPos)new Vector3(tile.x + 1, tile.y, tile.z));

            if (flatten) {
                Manager<TerrainManager>.Instance.FlattenPoint(tile);
                Manager<TerrainManager>.Instance.FlattenPoint(tile.ClampedAdd(TilePos.StepXPos));
                Manager<TerrainManager>.Instance.FlattenPoint(tile.ClampedAdd(TilePos.StepYPos));
                Manager<TerrainManager>.Instance.FlattenPoint(tile.ClampedAdd(TilePos.StepYPos).ClampedAdd(TilePos.StepXPos));
            } else {
                Manager<TerrainManager>.Instance.UnflattenPoint(tile);
                Manager<TerrainManager>.Instance.UnflattenPoint(tile.ClampedAdd(TilePos.StepXPos));
                Manager<TerrainManager>.Instance.UnflattenPoint(tile.ClampedAdd(TilePos.StepYPos));
                Manager<TerrainManager>.Instance.UnflattenPoint(tile.ClampedAdd(TilePos.StepYPos).ClampedAdd(TilePos.StepXPos));
            }
        }
    }

    protected override void MovedTile(TilePos from, TilePos to) {
        base.MovedTile(from, to);

        //wall accents that are "attached" to us need to move along
        if (accents != null) {
            // Iterates backwards so removing an accent does not shift entries still to be visited.
            for (int i = accents.Count - 1; i >= 0; i--) {
                this.RemoveAccent(accents[i]);
            }
        }

        // A move keeps the yaw, so the old tile is released and the new one claimed with the same
        // yaw.
        DirtyDependencies(from, rot.iyaw, false);
        DirtyDependencies(to, rot.iyaw, true);
    }

    protected override void Rotated(Rotator from, Rotator to) {
        base.Rotated(from, to);

        //wall accents that are "attached" to us need to move along
        if (accents != null) {
            for (int i = accents.Count - 1; i >= 0; i--) {
                this.RemoveAccent(accents[i]);
            }
        }

        // A rotation keeps the tile, so the old yaw's edge is released and the new yaw's edge
        // claimed.
        DirtyDependencies(tilePos, from.iyaw, false);
        DirtyDependencies(tilePos, to.iyaw, true);
    }

    public override void Loaded() {
        base.Loaded();
        // Re-applies the pathing block after loading, but only for walls that are in the world.
        if (this.InWorld()) {
            BlockWall();
        }
    }

    /// <summary>
    /// False when the type is not a WallPropType.
    /// </summary>
    public bool IsShortWall() {
        var wallType = this.type as WallPropType;
        return wallType != null && wallType.shortWall;
    }
    
    /// <summary>
    /// Short walls report Clear for room boundaries, items, indoors, debris, line of sight and
    /// nearby queries; every other query, and every query on a full wall, goes to the base.
    /// </summary>
    public override BlockingResult IsBlocking(Actor actor, BlockingQuery query, TilePos from, TilePos delta) {
        if (IsShortWall()) {
            switch (query) {
            case BlockingQuery.RoomBoundary:
            case BlockingQuery.Items:
            case BlockingQuery.Indoors:
            case BlockingQuery.Debris:
            case BlockingQuery.LineOfSight:
            case BlockingQuery.Nearby:
                return BlockingResult.Clear;
            }
        }
        return base.IsBlocking(actor, query, from, delta);
    }

    /// <summary>
    /// Registers this actor as the blocker of its edge in PathingManager; UnblockWall clears the
    /// same edge, so both must see the same tilePos and yaw.
    /// </summary>
    protected void BlockWall() {
        if (OnX(rot.iyaw)) {
            Manager<PathingManager>.Instance.SetXWallBlocked(tilePos, this, true);
        } else {
            Manager<PathingManager>.Instance.SetZWallBlocked(tilePos, this, true);
        }
    }

    protected void UnblockWall() {
        if (OnX(rot.iyaw)) {
            Manager<PathingManager>.Instance.SetXWallBlocked(tilePos, this, false);
        } else {
            Manager<PathingManager>.Instance.SetZWallBlocked(tilePos, this, false);
        }
    }

    protected override void AddToWorld() {
        base.AddToWorld();
        // Flatten is true here; RemoveFromWorld calls DirtyDependencies with false to undo it.
        DirtyDependencies(tilePos, rot.iyaw, true);
    }

    /// <summary>
    /// Blocking starts only at placement. After that, the rooms on both sides of the edge (tile and
    /// tile-X, or tile and tile-Z) are told their tile changed.
    /// </summary>
    protected override void Placed() {
        base.Placed();
        BlockWall();

        if (OnX(rot.iyaw)) {
            Manager<RoomManager>.Instance.TileModified(tilePos);
            Manager<RoomManager>.Instance.TileModified(tilePos + TilePos.StepXNeg);
        } else {
            Manager<RoomManager>.Instance.TileModified(tilePos);
            Manager<RoomManager>.Instance.TileModified(tilePos + TilePos.StepZNeg);
        }
    }

    /// <summary>
    /// Build start and breaking leave the edge registration in place and only tell PathingManager
    /// that its blocking state changed.
    /// </summary>
    protected override void BuildStarted() {
        base.BuildStarted();
        if (OnX(rot.iyaw)) {
            Manager<PathingManager>.Instance.XWallBlockedChanged(this.tilePos);
        } else {
            Manager<PathingManager>.Instance.ZWallBlockedChanged(this.tilePos);
        }
    }

    protected override void Broken(Actor by) {
        base.Broken(by);
        if (OnX(rot.iyaw)) {
            Manager<PathingManager>.Instance.XWallBlockedChanged(this.tilePos);
        } else {
            Manager<PathingManager>.Instance.ZWallBlockedChanged(this.tilePos);
        }
    }

    protected override void RemoveFromWorld() {
        // Terrain and dependents are released for previews too, but only non-preview walls unblock
        // the edge and notify rooms.
        DirtyDependencies(tilePos, rot.iyaw, false);
        if (!this.preview) {
            UnblockWall();
            if (OnX(rot.iyaw)) {
                Manager<RoomManager>.Instance.TileModified(tilePos);
                Manager<RoomManager>.Instance.TileModified(tilePos + TilePos.StepXNeg);
            } else {
                Manager<RoomManager>.Instance.TileModified(tilePos);
                Manager<RoomManager>.Instance.TileModified(tilePos + TilePos.StepZNeg);
            }
        }
        // Attachments on either face are destroyed: the tile's own NegX or NegZ slot, and the
        // neighbour's PosX or PosZ slot facing it.
        if (OnX(rot.iyaw)) { 
            var blockingAttachmentNear = Manager<PropManager>.Instance.WallAttachmentAt(new WallPos(this.tilePos, WallPos.WallSlot.NegX), PropState.PlacedStartedOrCompleted, null);
            blockingAttachmentNear?.Destroy();
            var blockingAttachmentFar = Manager<PropManager>.Instance.WallAttachmentAt(new WallPos(this.tilePos + TilePos.StepXNeg, WallPos.WallSlot.PosX), PropState.PlacedStartedOrCompleted, null);
            blockingAttachmentFar?.Destroy();
        } else {
            var blockingAttachmentNear = Manager<PropManager>.Instance.WallAttachmentAt(new WallPos(this.tilePos, WallPos.WallSlot.NegZ), PropState.PlacedStartedOrCompleted, null);
            blockingAttachmentNear?.Destroy();
            var blockingAttachmentFar = Manager<PropManager>.Instance.WallAttachmentAt(new WallPos(this.tilePos + TilePos.StepZNeg, WallPos.WallSlot.PosZ), PropState.PlacedStartedOrCompleted, null);
            blockingAttachmentFar?.Destroy();
        }
        base.RemoveFromWorld();
    }

    /// <summary>
    /// Checks walls, then fences, then doors on the same edge axis, ignoring this wall, and visits
    /// only the first hit, so at most one prop is replaced; the base version is not called.
    /// </summary>
    public override void VisitReplaces(Action<PropActor> visitor, PropState state = PropState.PlacedStartedOrCompleted) {
        //Wall
        var replacesRailing = Manager<PropManager>.Instance.PropCategoryAt(this.tilePos, "Oct.Props.Categories.Walls", state, OnX(rot.iyaw) ? PropYaw.NinetyOrTwoSeventy : PropYaw.ZeroOrOneEighty, ignore: this);
        if (replacesRailing != null) {
            visitor(replacesRailing);
            return;
        }

        //Fence
        var replacesFence = Manager<PropManager>.Instance.PropCategoryAt(this.tilePos, "Oct.Props.Categories.Fences", state, OnX(rot.iyaw) ? PropYaw.NinetyOrTwoSeventy : PropYaw.ZeroOrOneEighty, ignore: this);
        if (replacesFence != null) {
            visitor(replacesFence);
            return;
        }

        //Door
        var replacesDoor = Manager<PropManager>.Instance.PropCategoryAt(this.tilePos, "Oct.Props.Categories.Doors", state, OnX(rot.iyaw) ? PropYaw.NinetyOrTwoSeventy : PropYaw.ZeroOrOneEighty, ignore: this);
        if (replacesDoor != null) {
            visitor(replacesDoor);
            return;
        }
    }
}
