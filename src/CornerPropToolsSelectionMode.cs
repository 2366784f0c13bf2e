/*
 * Tracks a rectangular selection on the corner grid for prop placement, and Update advances it
 * from the mouse each frame. When not dragging, the hovered ground corner becomes anchor, from and
 * to. While dragging, corners are picked at the anchor's height, anchor stays fixed, and from and
 * to are rebuilt so that from holds the smaller x and z and to the larger. PropManager's preview
 * is refreshed when the selection changes, or when no preview exists yet.
 */
using UnityEngine;

public class CornerPropToolsSelectionMode : PropToolsSelectionMode
{
    public CornerPos anchor
    {
        get;
        private set;
    }

    public CornerPos from
    {
        get;
        private set;
    }

    public CornerPos to
    {
        get;
        private set;
    }

    public CornerPropToolsSelectionMode() : base("Corner")
    {
        
    }

    public override void Reset()
    {
        from = to = CornerPos.Invalid;
        anchor = CornerPos.Invalid;
    }

    public override void Update()
    {
        CornerPos selectionCorner = CornerPos.Zero;
        bool mouseWithinBounds = false;
        if (Manager<PropManager>.Instance.dragging)
        {
            mouseWithinBounds = Manager<SelectionManager>.Instance.SelectCorner(ref selectionCorner, anchor.y);
        }
        else
        {
            mouseWithinBounds = Manager<SelectionManager>.Instance.SelectGroundCorner(ref selectionCorner);
        }
        if (mouseWithinBounds)
        {
            // Recomputes only if the hovered corner differs from to, or if PropManager has no
            // preview actors and no preview behaviors. The second case lets a first hover build a
            // preview even when the corner equals to.
            if ((selectionCorner - to).magnitude > 0 || (Manager<PropManager>.Instance.previewActors.Count == 0 && Manager<PropManager>.Instance.previewBehaviors.Count == 0))
            {
                if (!Manager<PropManager>.Instance.dragging)
                {
                    from = to = selectionCorner;
                    anchor = from;
                }
                else
                {
                    CornerPos origin = anchor;
                    // Each axis is normalized on its own, so from is the minimum and to the
                    // maximum. For example, anchor x 5 with cursor x 2 gives from.x 2 and to.x 5.
                    // When the cursor is not below the anchor, from.x keeps the anchor's 5.
                    if (selectionCorner.x < anchor.x)
                    {
                        origin.x = selectionCorner.x;
                        selectionCorner.x = anchor.x;
                    }
                    if (selectionCorner.z < anchor.z)
                    {
                        origin.z = selectionCorner.z;
                        selectionCorner.z = anchor.z;
                    }
                    from = origin;
                    to = selectionCorner;
                }
                Manager<PropManager>.Instance.RefreshPreview();
            }
        }
        else
        {
            if (to != CornerPos.Invalid)
            {
                to = CornerPos.Invalid;
                // When the cursor leaves bounds during a drag, only to is cleared, so from and
                // anchor survive but IsValid reports false. Outside a drag, all three are cleared.
                if (!Manager<PropManager>.Instance.dragging)
                {
                    from = to = anchor = CornerPos.Invalid;
                }
                Manager<PropManager>.Instance.RefreshPreview();
            }
        }
    }

    public override bool IsValid()
    {
        if (from != CornerPos.Invalid && to != CornerPos.Invalid)
        {
            return true;
        }
        return false;
    }
}
