/*
 * Command actor variant whose SetBehavior only forwards to the base implementation.
 */
using UnityEngine;

public class ZoneCommandActor : CommandActor {
	public override void SetBehavior(ActorBehavior behavior) {
		base.SetBehavior(behavior);
	}

	public ZoneCommandActor(OctSaveInitializer initializer) : base(initializer) {}
}
