/// <summary>
/// An area of effect a projectile deals where it lands: the damage to everything within range.
/// </summary>
public class ProjectileTypeAOE
{
	public float range;

	public float damage;
}
