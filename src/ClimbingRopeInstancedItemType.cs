/*
 * An item type for a climbing rope that, once colour slots are defined, sets up colourisation on
 * the projectile's prefab and its attached prefab during PostInit.
 */
using UnityEngine;


public class ClimbingRopeInstancedItemType : InstancedItemType {
	public ClimbingRopeProjectileType projectile;

	public ClimbingRopeInstancedItemType(OctDatGlobalInitializer initializer) : base(initializer) {
	}

	public override void PostInit() {
		base.PostInit();
		
		if(colorSlots != null) {
			SetupPrefabColorization(projectile.prefab);
			SetupPrefabColorization(projectile.attachedPrefab);
		}
	}
}
