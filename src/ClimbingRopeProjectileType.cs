/// <summary>
/// Adds the prefabs used once the rope has landed: the attached body, a segment for each tile and
/// the floor coil.
/// </summary>
public class ClimbingRopeProjectileType : ProjectileType {
	public ProjectileBehavior attachedPrefab {
		get;
		private set;
	}
	public RenlarelBehavior ropeSegmentPrefab {
		get;
		private set;
	}
	public RenlarelBehavior ropeCoilPrefab {
		get;
		private set;
	}
	
	public ClimbingRopeProjectileType(RenlarelDatGlobalInitializer initializer)
		: base(initializer) {
	}
}
