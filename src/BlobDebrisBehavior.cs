/*
 * Scene-side counterpart of a BlobDebrisActor: it is registered with DebrisManager only while
 * enabled, and it casts no shadows once its blob is resting.
 */
using UnityEngine;
using Pathfinding;

public class BlobDebrisBehavior : ActorBehavior {
    public BlobDebrisActor blob { get { return actor as BlobDebrisActor; } }
    public override int SelectionPriority { get { return -5; } }

    protected override void OnEnable() {
        base.OnEnable();
        Manager<DebrisManager>.Instance.AddBehavior(this);
    }

    protected override void OnDisable() {
        Manager<DebrisManager>.Instance.RemoveBehavior(this);
        base.OnDisable();
    }

    public override bool WantsShadows(Renderer renderer) {
        return (blob == null || !blob.resting);
    }
}
