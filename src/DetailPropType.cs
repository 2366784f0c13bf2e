/// <summary>
/// A quarter-tile detail prop type with default position and rotation variations of 2 and 3.
/// Placement is refused when a prop of this type at the quarter tile faces the same quarter turn,
/// or when the PropManager disallows details there.
/// </summary>
public class DetailPropType : PropType, IQtrTilePlacement {
  public float positionVariation { get; private set; } = 2;
  public float rotationVariation { get; private set; } = 3;
  public DetailPropType (OctDatGlobalInitializer initializer) : base(initializer) {}
  public virtual bool CanPlace (QtrTilePos qtr, int rot)
  {
    PropActor other;
    if ((other = Manager<PropManager>.Instance.QtrPropTypeAt(qtr, this)) != null)
    {
      // Yaws are compared after rounding to quarter turns. Example: 80 and 100 both round to 1, so
      // they clash.
      if (UnityEngine.Mathf.RoundToInt(other.rot.iyaw / 90f) == UnityEngine.Mathf.RoundToInt(rot / 90f))
        return false;
    }

    if (!Manager<PropManager>.Instance.DetailPropAllowedAt(qtr))
      return false;


      return true;
    }
  }
