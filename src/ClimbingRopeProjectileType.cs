/// <summary>
/// Rope projectile type adding the landed prefab plus the segment and coil prefabs used to draw the
/// hanging rope.
/// </summary>
public class ClimbingRopeProjectileType : ProjectileType {
	public ProjectileBehavior attachedPrefab {
		get;
		private set;
	}
	public OctBehavior ropeSegmentPrefab {
		get;
		private set;
	}
	public OctBehavior ropeCoilPrefab {
		get;
		private set;
	}
	
	public ClimbingRopeProjectileType(OctDatGlobalInitializer initializer)
		: base(initializer) {
	}
}
