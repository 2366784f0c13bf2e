using UnityEngine;

/// <summary>
/// Prop type placed on quarter tiles, with flags for items and detail props and variation amounts
/// that default to 1.
/// </summary>
public class QtrTilePropType : PropType, IQtrTilePlacement
{
    public bool itemsAllowed
    {
        get; private set;
    }

    public bool detailPropsAllowed
    {
        get; private set;
    }

    public float positionVariation
    {
        get; private set;
    } = 1.0F;

    public float rotationVariation
    {
        get; private set;
    } = 1.0F;

    public QtrTilePropType(OctDatGlobalInitializer initializer) : base(initializer)
    {

    }

    public virtual bool CanPlace(QtrTilePos qtr, int rot)
    {
        // Disallow if qtr is covered by carpet.
        if (Manager<PropManager>.Instance.TilePropAt((TilePos)qtr, PropState.PlacedStartedOrCompleted, null, (TilePropActor prop) => CarpetPropActor.FilterCarpet(prop)) != null)
        {
            return false;
        }

        // Disallow if qtr tile very similar prop is present.
        PropActor existingProp = Manager<PropManager>.Instance.QtrPropTypeAt(qtr, this, PropState.PlacedStartedOrCompleted);
        if (existingProp != null)
        {
            // The existing prop blocks placement only when both yaws round to the same multiple of
            // 90. Example: 80 and 100 both round to 1, so placement is blocked.
            if (Mathf.RoundToInt(existingProp.rot.iyaw / 90f) == Mathf.RoundToInt(rot / 90f))
            {
                return false;
            }
        }

        // Disallow if tile is a roof and we don't allow roofs overlapping.
        if (Manager<PropManager>.Instance.PropCategoryPresent((TilePos)qtr, "Oct.Props.Categories.Roofs") && !overlapRoofs)
        {
            return false;
        }
        return true;
    }
}
