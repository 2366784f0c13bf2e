/*
 * Tracks a rectangular tile selection for prop placement. While not dragging, the hovered ground
 * tile sets anchor, from and to. While dragging, tiles are picked at the anchor's height, and from
 * and to are rebuilt around the fixed anchor so that from holds the smaller x and z. Includes
 * tests membership in that box, and VisitTiles walks it. PropManager's preview is refreshed
 * whenever the selection changes or is lost.
 */
using System;
using UnityEngine;

public class TilePropToolsSelectionMode : PropToolsSelectionMode
{
    public TilePos anchor
    {
        get;
        private set;
    } = TilePos.Invalid;

    public TilePos from
    {
        get;
        private set;
    } = TilePos.Invalid;

    public TilePos to
    {
        get;
        private set;
    } = TilePos.Invalid;

    public TilePropToolsSelectionMode() : base("Tile")
    {
        
    }

    public override void Reset()
    {
        from = to = TilePos.Invalid;
        anchor = TilePos.Invalid;
    }

    public override void Update()
    {
        TilePos selectionTile = TilePos.Zero;
        Vector3 selectionNormal = Vector3.zero;
        bool mouseWithinBounds = false;
        if (Manager<PropManager>.Instance.dragging)
        {
            // A drag picks tiles at the anchor's y, so the whole rectangle stays on one height.
            mouseWithinBounds = Manager<SelectionManager>.Instance.SelectTile(ref selectionTile, anchor.y);
        }
        else
        {
            // The overhang rule comes from buildType only when it is a TilePropType, and both
            // flags are true only in Dig mode. selectionNormal is filled in but not used by this
            // mode.
            mouseWithinBounds = Manager<SelectionManager>.Instance.SelectGroundTile(Manager<PropManager>.Instance.CursorPos(), ref selectionTile, ref selectionNormal, (Manager<PropManager>.Instance.buildType as TilePropType) == null ? (SelectionManager.SelectGroundTileExpansionRule)null : (Manager<PropManager>.Instance.buildType as TilePropType).CanOverhang, Manager<PropManager>.Instance.buildMode == BuildingMode.Dig, Manager<PropManager>.Instance.buildMode == BuildingMode.Dig);
        }
        if (mouseWithinBounds)
        {
            // Skips recomputation while the tile is unchanged, unless PropManager has neither
            // preview actors nor preview behaviors.
            if ((selectionTile - to).magnitude > 0 || (Manager<PropManager>.Instance.previewActors.Count == 0 && Manager<PropManager>.Instance.previewBehaviors.Count == 0))
            {
                if (!Manager<PropManager>.Instance.dragging)
                {
                    from = to = selectionTile;
                    anchor = from;
                }
                else
                {
                    TilePos origin = anchor;
                    // Per-axis normalization. For example, anchor (4,y,4) with the cursor at
                    // (1,y,7) gives from (1,y,4) and to (4,y,7).
                    if (selectionTile.x < anchor.x)
                    {
                        origin.x = selectionTile.x;
                        selectionTile.x = anchor.x;
                    }
                    if (selectionTile.z < anchor.z)
                    {
                        origin.z = selectionTile.z;
                        selectionTile.z = anchor.z;
                    }
                    from = origin;
                    to = selectionTile;
                }
                Manager<PropManager>.Instance.RefreshPreview();
            }
        }
        else
        {
            if (to != TilePos.Invalid)
            {
                // Leaving bounds clears from and to, so IsValid turns false. During a drag, anchor
                // is kept.
                to = TilePos.Invalid;
                from = TilePos.Invalid;
                if (!Manager<PropManager>.Instance.dragging)
                {
                    anchor = TilePos.Invalid;
                }
                Manager<PropManager>.Instance.RefreshPreview();
            }
        }
    }

    public override bool IsValid()
    {
        if (from != TilePos.Invalid && to != TilePos.Invalid)
        {
            return true;
        }
        return false;
    }

    public bool Includes(TilePos tile)
    {
        // Inclusive on x and z; y must equal both from.y and to.y.
        if (tile.x >= from.x && tile.y == from.y && tile.z >= from.z && tile.x <= to.x && tile.y == to.y && tile.z <= to.z)
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Loops over x and then z, inclusive, at from.y. whileTrue runs after each visit, and false
    /// ends the walk early.
    /// </summary>
    public void VisitTiles(Action<TilePos> visitor, Func<bool> whileTrue = null)
    {
        for (int i = from.x; i <= to.x; i++)
        {
            for (int j = from.z; j <= to.z; j++)
            {
                visitor(new TilePos(i, from.y, j));
                if (whileTrue != null && !whileTrue())
                {
                    return;
                }
            }
        }
    }
}
