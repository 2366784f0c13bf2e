/*
 * Draws a pulsing arrow for an actor that points toward it when the actor is behind the camera or
 * within 192 px of a screen edge. In those cases the arrow is pinned to a rectangle inset 192 px
 * from the edges. While the actor is well inside the view, or while it is selected, the arrow
 * fades out. Its alpha and rotation ease toward their targets using unscaled time, so they keep
 * animating when the game's time scale is changed. The sort key is the actor's depth along the
 * camera's forward direction.
 */
using UnityEngine;
using UnityEngine.UI;

public class UIWorldArrowBehavior : UIImageBehavior {
    public ActorBehavior behavior;

    public override float GetSortKey() {
        return worldSortKey;
    }

    public UIWorldArrowBehavior SetBehavior(ActorBehavior behavior) {
        this.behavior = behavior;
        return this;
    }

    float timingOffset;
    float worldSortKey;

    protected override void Awake() {
        base.Awake();

        image.color = image.color.WithAlpha(0f);
        // Random phase in [0, 2π), so arrows created together do not pulse in step.
        timingOffset = Random.value * Mathf.PI * 2f;
    }

    Quaternion rotation = Quaternion.identity;

    private void Update() {
        var forward = CameraController.Instance.transform.forward;
        // The depth is taken before forward is flattened, so it uses the camera's full 3D view
        // direction.
        worldSortKey = Vector3.Dot(forward, behavior.transform.position);
        forward.y = 0;
        forward.Normalize();

        var pos = behavior.transform.position;
        pos.y += behavior.GetHeight() * 0.5f;
        // The actor's UI offset is rotated by the camera's horizontal heading, so it stays
        // relative to the view as the camera turns.
        pos += Quaternion.LookRotation(forward, Vector3.up) * behavior.WorldUIOffset(this);

        var dist = CameraController.Instance.ForwardDist(pos);
        var screenPos = CameraController.Instance.camera.WorldToScreenPoint(pos);

        float alpha = 0f;
        bool outOfView = false;

        // Only these edge cases raise the target alpha to 1; an actor well inside the view keeps a
        // target of 0.
        if (dist <= 0f) {
            alpha = 1f;
            outOfView = true;
        } else if (screenPos.x > Screen.width - 192) {
            alpha = 1f;
            outOfView = true;
        } else if (screenPos.x < 192) {
            alpha = 1f;
            outOfView = true;
        } else if (screenPos.y > Screen.height - 192) {
            alpha = 1f;
            outOfView = true;
        } else if (screenPos.y < 192) {
            alpha = 1f;
            outOfView = true;
        }

        if (Manager<SelectionManager>.Instance.selected.Contains(behavior)) {
            alpha = 0f;
        }

        var screenCenter = new Vector3(Screen.width * 0.5f, Screen.height * 0.5f);
        var diff = screenPos - screenCenter;
        var ang = Quaternion.Euler(0, 0, Mathf.Atan2(diff.y, diff.x) * Mathf.Rad2Deg + 90f);

        if (outOfView) {
            float correctionDist = 0;

            // A point behind the camera gives a mirrored screen direction. Pushing it forward by
            // twice its depth behind the camera places it in front before it is projected.
            diff = pos - CameraController.Instance.transform.position;
            correctionDist = Vector3.Dot(CameraController.Instance.transform.forward, diff);
            if (correctionDist < 0) {
                pos -= correctionDist * CameraController.Instance.transform.forward * 2f;
            }
            screenPos = CameraController.Instance.camera.WorldToScreenPoint(pos);

            var diff2 = screenPos - screenCenter;

            // Scales the offset from the screen center so the larger axis lands exactly on the
            // inset edge, then shrinks it again if the other axis still overshoots. Example: on
            // 1920x1080, (2000, 500) is scaled by 768/2000 to (768, 192), which is inside the 348
            // limit, so the arrow sits at (1728, 732).
            if (Mathf.Abs(diff2.x) > Mathf.Abs(diff2.y)) {
                if (diff2.x > 0) {
                    diff2 *= (screenCenter.x - 192) / diff2.x;
                } else {
                    diff2 *= -(screenCenter.x - 192) / diff2.x;
                }
                if (diff2.y > screenCenter.y - 192) {
                    diff2 *= (screenCenter.y - 192) / diff2.y;
                } else if (diff2.y < -(screenCenter.y - 192)) {
                    diff2 *= -(screenCenter.y - 192) / diff2.y;
                }
            } else {
                if (diff2.y > 0) {
                    diff2 *= (screenCenter.y - 192) / diff2.y;
                } else {
                    diff2 *= -(screenCenter.y - 192) / diff2.y;
                }
                if (diff2.x > screenCenter.x - 192) {
                    diff2 *= (screenCenter.x - 192) / diff2.x;
                } else if (diff2.y < -(screenCenter.y - 192)) {
                    diff2 *= -(screenCenter.x - 192) / diff2.x;
                }
            }

            screenPos = screenCenter + diff2;
            ang = Quaternion.Euler(0, 0, Mathf.Atan2(diff2.y, diff2.x) * Mathf.Rad2Deg + 90f);
        }

        transform.position = screenPos;
        // Moving a tenth of the remaining angle per 1/100 s smooths snaps when the arrow switches
        // between edges.
        rotation = Quaternion.Lerp(rotation, ang, Time.unscaledDeltaTime * 10f);
        transform.rotation = rotation;

        // The sine is mapped to 0..1 and eased, giving a scale pulse between 1.25 and 1.3125 with
        // a period of about 0.79 s.
        float scale = EasingFunction.EaseOutQuad(0f, 1f, Mathf.Sin(Time.realtimeSinceStartup * 8f + timingOffset) * 0.5f + 0.5f);
        transform.localScale = Vector3.one * (1.25f + scale * 0.0625f);

        // The tint moves between 75% and 100% of the way from black to a pale yellow in step with
        // the pulse, while alpha eases toward the target.
        SetColor(
            Color.Lerp(Color.black, Color.Lerp(Color.yellow, Color.white, 0.75f), scale * 0.25f + 0.75f)
            .WithAlpha(Mathf.Lerp(image.color.a, alpha, Time.unscaledDeltaTime * 10f))
        );
    }
}
