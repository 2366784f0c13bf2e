/// <summary>
/// A prop type for corner placement; the default accepts every corner.
/// </summary>
public class CornerPropType : PropType {
  public CornerPropType (OctDatGlobalInitializer initializer) : base(initializer) {}
  public virtual bool CanPlace (CornerPos corner) { return true; }
  }
