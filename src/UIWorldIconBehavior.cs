/*
 * Keeps a UI icon on screen above a world anchor. The anchor is an actor, a transform, or a fixed
 * point, checked in that order. The icon shrinks with distance and is sorted by depth along the
 * camera's forward direction. It is hidden by moving it to y = -100 below the screen. That happens
 * while it is behind the camera, and also in third-person mode without the cursor unless
 * showInThirdPerson is set. SetBehavior registers the icon with the actor, and OnDestroy
 * unregisters it.
 */
using UnityEngine;
using UnityEngine.UI;

public class UIWorldIconBehavior : UIImageBehavior {
    float worldSortKey;

    public override float GetSortKey() {
        return worldSortKey;
    }

    bool showInThirdPerson = false;

    public UIWorldIconBehavior SetShowInThirdPerson(bool showInThirdPerson) {
        this.showInThirdPerson = showInThirdPerson;
        return this;
    }

    protected ActorBehavior behavior { get; private set; }

    public UIWorldIconBehavior SetBehavior(ActorBehavior behavior) {
        this.behavior = behavior;
        behavior.AddWorldIcon(this);
        return this;
    }

    protected Transform worldTransform { get; private set; }

    public UIWorldIconBehavior SetWorldTransform(Transform worldTransform) {
        this.worldTransform = worldTransform;
        return this;
    }

    public Vector3 worldPos { get; private set; }

    public UIWorldIconBehavior SetWorldPos(Vector3 worldPos) {
        this.worldPos = worldPos;
        return this;
    }

    public Vector3 worldOffset { get; private set; }

    public UIWorldIconBehavior SetWorldOffset(Vector3 worldOffset) {
        this.worldOffset = worldOffset;
        return this;
    }

    protected Vector3 offset { get; private set; }

    public UIWorldIconBehavior SetOffset(Vector3 offset) {
        this.offset = offset;
        return this;
    }

    protected override void OnEnable() {
        base.OnEnable();
        // Starts off screen until the first Update places it, so it does not appear at a stale
        // spot for a frame.
        transform.position = new Vector3(0, -100, 0);
    }

    protected override void OnDestroy() {
        if (behavior != null) {
            behavior.RemoveWorldIcon(this);
        }
        base.OnDestroy();
    }

    private void Update() {
        bool show = true;
        // Third-person mode hides icons only while its cursor is off.
        if (!showInThirdPerson && Manager<CameraManager>.Instance.thirdPersonTarget != null && Manager<CameraManager>.Instance.thirdPersonCursor == false) {
            show = false;
        }

        if (!show) {
            transform.position = new Vector3(0, -100, 0);
            return;
        }

        // The depth is taken before forward is flattened to the horizontal plane.
        var forward = CameraController.Instance.transform.forward;
        if (behavior != null) {
            worldSortKey = Vector3.Dot(forward, behavior.transform.position);
        } else if (worldTransform != null) {
            worldSortKey = Vector3.Dot(forward, worldTransform.position);
        } else {
            worldSortKey = Vector3.Dot(forward, worldPos);
        }
        forward.y = 0;
        forward.Normalize();

        Vector3 pos = Vector3.zero;
        // An actor supplies its own UI offset; transforms and fixed points use worldOffset. In all
        // three cases the offset is rotated by the camera's heading.
        if (behavior != null) {
            pos = behavior.transform.position + Quaternion.LookRotation(forward, Vector3.up) * behavior.WorldUIOffset(this);
        } else if (worldTransform != null) {
            pos = worldTransform.position + Quaternion.LookRotation(forward, Vector3.up) * worldOffset;
        } else {
            pos = worldPos + Quaternion.LookRotation(forward, Vector3.up) * worldOffset;
        }
        var dist = CameraController.Instance.ForwardDist(pos);

        // Scale runs from 1.5 at distance 2 down to 0.375 at distance 50 on a square-root curve.
        // At distance 14, (12/48)=0.25, whose root 0.5 gives 0.9375.
        float scale = Mathf.Lerp(1.5f, 0.375f, Mathf.Pow(Mathf.Clamp((dist - 2f) / 48f, 0f, 1f), 0.5f));
        transform.localScale = Vector3.one * scale;

        // The screen offset is scaled too, so it shrinks along with the icon.
        if (dist > 0) {
            transform.position = CameraController.Instance.camera.WorldToScreenPoint(pos) + offset * scale;
        } else {
            transform.position = new Vector3(0, -100, 0);
        }
    }
}
