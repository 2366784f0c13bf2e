/*
 * Post accent that sits on a wall corner, tracked as a CornerPos.
 */
using UnityEngine;

public class WallPostPropAccentActor : PropAccentActor {

    public WallPropType wallType { get; private set; }

    public CornerPos cornerPos { get; private set; }

    public override void SetPos(Vector3 pos) {
        // Passing through CornerPos snaps the stored position to a corner.
        this.cornerPos = (CornerPos)pos;
        base.SetPos((Vector3)cornerPos);
    }

    public WallPostPropAccentActor(PropAccentType type, CornerPos corner) : base(type, (Vector3)corner) {

    }

    public WallPostPropAccentActor(OctSaveInitializer initializer) : base(initializer) {

    }
}
