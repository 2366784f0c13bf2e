/// <summary>
/// What a projectile hit. None is 0, the default of a hit result where nothing was hit.
/// </summary>
public enum ProjectileHitType
{
	None,
	Actor,
	Terrain,
	Water
}
