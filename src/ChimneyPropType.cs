/// <summary>
/// A chimney tile prop type that only stacks on a hearth or another chimney. Both overhang and
/// placement look at the tile directly below, and only when the tile's y is above -16. They accept
/// the tile only when that lower tile holds furniture whose type is a ChimneyPropType or a
/// HearthPropType. CanPlace also requires the base placement rules to pass first.
/// </summary>
public class ChimneyPropType : TilePropType {
  public ChimneyPropType (OctDatGlobalInitializer initializer) : base(initializer) {}
    public override bool CanOverhang (TilePos tile)
    {
        // At y -16 or lower, no tile below is examined and the result is false.
        if (tile.y > -16)
        {
            TilePos belowTile = tile + TilePos.StepYNeg;
            FurniturePropActor furniture = Manager<PropManager>.Instance.FurniturePropAt(belowTile);
            if (furniture != null)
            {
                if (furniture.type is ChimneyPropType)
                {
                    return true;
                }
                if (furniture.type is HearthPropType)
                {
                    return true;
                }
            }
        }
        return false;
    }

    public override bool CanPlace (TilePos tile, int rot)
    {
        // Base placement rules are checked before the stacking rule, so a tile that fails them is
        // refused even above a hearth.
        if (!base.CanPlace(tile, rot))
        {
            return false;
        }
        if (tile.y > -16)
        {
            TilePos belowTile = tile + TilePos.StepYNeg;
            FurniturePropActor furniture = Manager<PropManager>.Instance.FurniturePropAt(belowTile);
            if (furniture != null)
            {
                if (furniture.type is ChimneyPropType)
                {
                    return true;
                }
                if (furniture.type is HearthPropType)
                {
                    return true;
                }
            }
        }
        return false;
    }
    }
