/*
 * Tracks a rectangular quarter-tile selection for prop placement using the same anchor, from and
 * to scheme as the other selection modes. Outside a drag, the ground tile under the cursor is
 * picked using the build type's overhang rule and dig flags, and the quarter-tile is taken from
 * the selection normal. During a drag, quarter-tiles are picked at the anchor's height. Includes
 * and VisitQtrTiles read the normalized from–to box.
 */
using System;
using UnityEngine;

public class QtrTilePropToolsSelectionMode : PropToolsSelectionMode
{
    public QtrTilePos anchor
    {
        get;
        private set;
    } = QtrTilePos.Invalid;

    public QtrTilePos from
    {
        get;
        private set;
    } = QtrTilePos.Invalid;

    public QtrTilePos to
    {
        get;
        private set;
    } = QtrTilePos.Invalid;

    public QtrTilePropToolsSelectionMode() : base("QtrTile")
    {

    }

    public override void Reset()
    {
        from = to = QtrTilePos.Invalid;
        anchor = QtrTilePos.Invalid;
    }

    public override void Update()
    {
        QtrTilePos selectionQtr = QtrTilePos.Invalid;
        bool mouseWithinBounds = false;
        if (Manager<PropManager>.Instance.dragging)
        {
            mouseWithinBounds = Manager<SelectionManager>.Instance.SelectQtrTile(ref selectionQtr, anchor.y);
        }
        else
        {
            Vector3 selectionNormal = Vector3.zero;
            TilePos selectionTile = TilePos.Invalid;
            // If buildType is not a TilePropType, no expansion rule is passed. Both trailing flags
            // are true only in Dig mode.
            mouseWithinBounds = Manager<SelectionManager>.Instance.SelectGroundTile(Manager<PropManager>.Instance.CursorPos(), ref selectionTile, ref selectionNormal, (Manager<PropManager>.Instance.buildType as TilePropType) == null ? (SelectionManager.SelectGroundTileExpansionRule)null : (Manager<PropManager>.Instance.buildType as TilePropType).CanOverhang, Manager<PropManager>.Instance.buildMode == BuildingMode.Dig, Manager<PropManager>.Instance.buildMode == BuildingMode.Dig);
            if (mouseWithinBounds)
            {
                // The quarter-tile is converted from selectionNormal, not from selectionTile.
                selectionQtr = (QtrTilePos)selectionNormal;
            }
        }
        if (mouseWithinBounds)
        {
            // Recomputes on a change of quarter-tile, or when PropManager holds no preview actors
            // and no preview behaviors.
            if ((selectionQtr - to).magnitude > 0 || (Manager<PropManager>.Instance.previewActors.Count == 0 && Manager<PropManager>.Instance.previewBehaviors.Count == 0))
            {
                if (!Manager<PropManager>.Instance.dragging)
                {
                    from = to = selectionQtr;
                    anchor = from;
                }
                else
                {
                    QtrTilePos origin = anchor;
                    // Normalizes each axis so from has the smaller qx and qz. For example, anchor
                    // qz 6 with cursor qz 3 gives from.qz 3 and to.qz 6.
                    if (selectionQtr.qx < anchor.qx)
                    {
                        origin.qx = selectionQtr.qx;
                        selectionQtr.qx = anchor.qx;
                    }
                    if (selectionQtr.qz < anchor.qz)
                    {
                        origin.qz = selectionQtr.qz;
                        selectionQtr.qz = anchor.qz;
                    }
                    from = origin;
                    to = selectionQtr;
                }
                Manager<PropManager>.Instance.RefreshPreview();
            }
        }
        else
        {
            if (to != QtrTilePos.Invalid)
            {
                // Unlike the corner mode, from is cleared here even during a drag. Only anchor
                // survives, so the drag can resume from it.
                to = QtrTilePos.Invalid;
                from = QtrTilePos.Invalid;
                if (!Manager<PropManager>.Instance.dragging)
                {
                    anchor = QtrTilePos.Invalid;
                }
                Manager<PropManager>.Instance.RefreshPreview();
            }
        }
    }

    public override bool IsValid()
    {
        if (from != QtrTilePos.Invalid && to != QtrTilePos.Invalid)
        {
            return true;
        }
        return false;
    }

    public bool Includes(QtrTilePos qtr)
    {
        // An inclusive box on qx and qz at one height. A quarter-tile matches only if its y equals
        // both from.y and to.y.
        if (qtr.qx >= from.qx && qtr.y == from.y && qtr.qz >= from.qz && qtr.qx <= to.qx && qtr.y == to.y && qtr.qz <= to.qz)
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Visits with qx as the outer loop and qz as the inner loop, all at from.y. For example, from
    /// (0,0) to (1,1) visits (0,0), (0,1), (1,0), (1,1). whileTrue is checked after each visit, and
    /// false stops the walk.
    /// </summary>
    public void VisitQtrTiles(Action<QtrTilePos> visitor, Func<bool> whileTrue = null)
    {
        for (int i = from.qx; i <= to.qx; i++)
        {
            for (int j = from.qz; j <= to.qz; j++)
            {
                visitor(new QtrTilePos(i, from.y, j));
                if (whileTrue != null && !whileTrue())
                {
                    return;
                }
            }
        }
    }
}
