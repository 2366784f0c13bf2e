/// <summary>
/// A tile prop type that holds the projectile type its catapult actors launch.
/// </summary>
public class CatapultPropType : TilePropType {
  public CatapultProjectileType projectile;
  public CatapultPropType (OctDatGlobalInitializer initializer) : base(initializer) {}
  }
