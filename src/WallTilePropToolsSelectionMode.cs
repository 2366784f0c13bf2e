/*
 * Tracks the single wall position under the cursor. Update seeds SelectWall with the current wall
 * and passes flags for the WallAttached and WallReplacement build modes.
 */
using UnityEngine;

public class WallTilePropToolsSelectionMode : PropToolsSelectionMode
{
    public WallPos wall;

    public WallTilePropToolsSelectionMode() : base("Wall")
    {
        
    }

    public override void Reset()
    {
        wall = WallPos.Invalid;
    }

    public override void Update()
    {
        WallPos selectionWallPos = wall;
        if (Manager<SelectionManager>.Instance.SelectWall(ref selectionWallPos, Manager<PropManager>.Instance.buildMode == BuildingMode.WallAttached, Manager<PropManager>.Instance.buildMode == BuildingMode.WallReplacement))
        {
            // On a hit, the preview is refreshed only when the wall changes.
            if (wall != selectionWallPos)
            {
                wall = selectionWallPos;
                Manager<PropManager>.Instance.RefreshPreview();
            }
        }
        else
        {
            // On a miss, RefreshPreview runs every frame, and it runs before wall is set to
            // Invalid.
            Manager<PropManager>.Instance.RefreshPreview();
            wall = WallPos.Invalid;
        }
    }

    public override bool IsValid()
    {
        return wall != WallPos.Invalid;
    }
}
