/// <summary>
/// Catapult projectile type with no fields of its own; everything comes from the base initializer.
/// </summary>
public class CatapultProjectileType : ProjectileType {
	public CatapultProjectileType(OctDatGlobalInitializer initializer) : base(initializer) {}
}
