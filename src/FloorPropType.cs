/*
 * Placement rules for floor tiles. CanPlace refuses a tile whose tile below holds stairs, then
 * defers to the base rules. CanOverhang decides whether a floor has support. Any terrain below is
 * enough. Otherwise, and only when the "Oct.Flow.Layers" gate is open and no stairs are below, it
 * searches placed, started or completed props for a wall post, wall, door, stair or floor in a
 * supporting position.
 */
using UnityEngine;
public class FloorPropType : TilePropType
{
    public FloorPropType(OctDatGlobalInitializer initializer) : base(initializer)
    {
    }

    public override bool CanPlace(TilePos tile, int rot)
    {
        // can never place a floor if there are stairs below it
        TilePos tileBelow = tile + TilePos.StepYNeg;
        if (Manager<PropManager>.Instance.PropCategoryPresent(tileBelow, "Oct.Props.Categories.Stairs", PropState.PlacedStartedOrCompleted, PropYaw.Any))
        {
            return false;
        }
        return base.CanPlace(tile, rot);
    }

    public override bool CanOverhang(TilePos tile)
    {
        // Neighbor offsets are taken both around the tile below and around the floor tile itself.
        TilePos testBelow = tile + TilePos.StepYNeg;

        TerrainTileType tileType = Manager<TerrainManager>.Instance.TileType(testBelow);
        // Any terrain below, solid, hollow or sloped, counts as support.
        if (tileType > TerrainTileType.Empty)
        {
            return true;
        }
        // With the gate closed, a floor with no terrain below cannot overhang at all.
        if (!Manager<FlowManager>.Instance.IsGateOpen("Oct.Flow.Layers"))
        {
            return false;
        }
        if (Manager<PropManager>.Instance.PropCategoryPresent(testBelow, "Oct.Props.Categories.Stairs", PropState.PlacedStartedOrCompleted, PropYaw.Any))
        {
            return false;
        }

        TilePos testBelowZPos = testBelow + TilePos.StepZPos;
        TilePos testBelowZNeg = testBelow + TilePos.StepZNeg;
        TilePos testBelowXPos = testBelow + TilePos.StepXPos;
        TilePos testBelowXNeg = testBelow + TilePos.StepXNeg;
        TilePos testZPos = tile + TilePos.StepZPos;
        TilePos testZNeg = tile + TilePos.StepZNeg;
        TilePos testXPos = tile + TilePos.StepXPos;
        TilePos testXNeg = tile + TilePos.StepXNeg;

        // PropByPred yields a matching prop or null, so a single match counts as support.
        return Manager<PropManager>.Instance.PropByPred((prop) =>
        {
            var wPost = prop as WallPostPropActor;
            if (wPost != null)
            {
                // Wall posts count when their corner is at testBelow, testBelow+X, testBelow+Z or
                // testBelow+X+Z.
                if (wPost.corner == testBelow)
                {
                    return true;
                }
                if (wPost.corner == testBelowXPos + TilePos.StepZPos)
                {
                    return true;
                }
                if (wPost.corner == testBelowXPos)
                {
                    return true;
                }
                if (wPost.corner == testBelowZPos)
                {
                    return true;
                }
            }
            else if (prop.type.IsChildOf("Oct.Props.Categories.Walls") || prop.type.IsChildOf("Oct.Props.Categories.Doors"))
            {
                // Short walls never give support, whatever their position.
                if (prop is WallPropActor && ((WallPropActor)prop).IsShortWall())
                {
                    return false;
                }

                // A wall or door directly below supports at any yaw; on the +X neighbor below only
                // with yaw above 0, and on the +Z neighbor below only at yaw 0.
                if (prop.tilePos == testBelow)
                {
                    return true;
                }
                if (prop.tilePos == testBelowXPos)
                {
                    if (prop.rot.iyaw > 0)
                        return true;
                }
                if (prop.tilePos == testBelowZPos)
                {
                    if (prop.rot.iyaw == 0)
                        return true;
                }
            }
            else if (prop.type.IsChildOf("Oct.Props.Categories.Stairs"))
            {
                // Stairs support from a neighbor below when their yaw matches that side: +Z at 0,
                // +X at 90, -Z at 180, -X at 270. At floor level the sides are reversed: -Z at 0,
                // -X at 90, +Z at 180, +X at 270. For example, stairs at yaw 90 support from
                // tile+X one level down or from tile-X on the same level.
                if (prop.tilePos == testBelowZPos)
                {
                    if (prop.rot.iyaw == 0)
                        return true;
                }
                if (prop.tilePos == testBelowXPos)
                {
                    if (prop.rot.iyaw == 90)
                        return true;
                }
                if (prop.tilePos == testBelowZNeg)
                {
                    if (prop.rot.iyaw == 180)
                        return true;
                }
                if (prop.tilePos == testBelowXNeg)
                {
                    if (prop.rot.iyaw == 270)
                        return true;
                }
                if (prop.tilePos == testZNeg)
                {
                    if (prop.rot.iyaw == 0)
                        return true;
                }
                if (prop.tilePos == testXNeg)
                {
                    if (prop.rot.iyaw == 90)
                        return true;
                }
                if (prop.tilePos == testZPos)
                {
                    if (prop.rot.iyaw == 180)
                        return true;
                }
                if (prop.tilePos == testXPos)
                {
                    if (prop.rot.iyaw == 270)
                        return true;
                }
            }
            else if (prop.type.IsChildOf("Oct.Props.Categories.Floors"))
            {
                // Floors support from any of the four same-level neighbors, but not diagonally or
                // from below.
                if (prop.tilePos == testZPos)
                {
                    return true;
                }
                if (prop.tilePos == testZNeg)
                {
                    return true;
                }
                if (prop.tilePos == testXPos)
                {
                    return true;
                }
                if (prop.tilePos == testXNeg)
                {
                    return true;
                }
            }
            // Any other kind of prop gives no support.
            return false;
        }, PropState.PlacedStartedOrCompleted) != null;
    }
}
