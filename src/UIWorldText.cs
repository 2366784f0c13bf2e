/*
 * Text placed above a world anchor, which is an actor, a transform, or a fixed point checked in
 * that order, and sorted by camera depth. It can scale its font size with distance and fade out
 * with distance. It is hidden below the screen while its point is behind the camera.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;

public class UIWorldText : UITextBehavior {
    float worldSortKey;

    public Transform worldTransform { get; private set; }
    public ActorBehavior behavior { get; private set; }
    public Vector3 worldPos { get; private set; }
    public Vector3 worldOffset { get; private set; }
    public Vector3 offset { get; private set; }
    /// <summary>
    /// The base size that distance scaling multiplies; the displayed size is textMesh.fontSize.
    /// </summary>
    public float fontSize { get; private set; }
    /// <summary>
    /// Records the new size as the base, so distance scaling works from it and not from an
    /// already-scaled size.
    /// </summary>
    public override UITextBehavior SetFontSize(float size) {
        base.SetFontSize(size);
        fontSize = size;
        return this;
    }

    public override float GetSortKey() {
        return worldSortKey;
    }

    public UIWorldText SetFontSize(int size) {
        textMesh.fontSize = size;
        return this;
    }

    public UIWorldText SetColor(Color color) {
        textMesh.color = color;
        return this;
    }

    public bool fadeByDistance { get; private set; }

    public UIWorldText SetFadeByDistance(bool fadeByDistance) {
        this.fadeByDistance = fadeByDistance;
        return this;
    }

    public bool scaleByDistance { get; private set; }

    public UIWorldText SetScaleByDistance(bool scaleByDistance) {
        this.scaleByDistance = scaleByDistance;
        return this;
    }

    public UIWorldText SetBehavior(ActorBehavior behavior) {
        this.behavior = behavior;
        return this;
    }

    public UIWorldText SetWorldTransform(Transform worldTransform) {
        this.worldTransform = worldTransform;
        return this;
    }

    public UIWorldText SetWorldPos(Vector3 worldPos) {
        this.worldPos = worldPos;
        return this;
    }

    public UIWorldText SetWorldOffset(Vector3 worldOffset) {
        this.worldOffset = worldOffset;
        return this;
    }

    public UIWorldText SetOffset(Vector3 offset) {
        this.offset = offset;
        return this;
    }

    /// <summary>
    /// Takes the initial base size from the text component.
    /// </summary>
    protected override void Awake() {
        base.Awake();
        fontSize = textMesh.fontSize;
    }

    protected override void OnEnable() {
        base.OnEnable();
        transform.position = new Vector3(0, -100, 0);
    }

    private void Update() {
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

        // An actor supplies its own UI offset; the other anchors use worldOffset. Each is rotated
        // by the camera's horizontal heading.
        Vector3 pos = Vector3.zero;
        if (behavior != null) {
            pos = behavior.transform.position + Quaternion.LookRotation(forward, Vector3.up) * behavior.WorldUIOffset(this);
        } else if (worldTransform != null) {
            pos = worldTransform.position + Quaternion.LookRotation(forward, Vector3.up) * worldOffset;
        } else {
            pos = worldPos + Quaternion.LookRotation(forward, Vector3.up) * worldOffset;
        }

        float scale = 1;
        var dist = CameraController.Instance.ForwardDist(pos);
        if (scaleByDistance) {
            // The font size scales from 1× at distance 2 down to 0.375× at distance 50 on a
            // square-root curve. The scale stays 1 when this is off.
            scale = Mathf.Lerp(1, 0.375f, Mathf.Pow(Mathf.Clamp((dist - 2f) / 48f, 0f, 1f), 0.5f));
            textMesh.fontSize = fontSize * scale;
        }
        if (fadeByDistance) {
            // Alpha stays full up to distance 20 and reaches 0 at distance 25. At 21.25 the ratio
            // is 0.25, whose root 0.5 gives alpha 0.5. fontColor's own alpha is kept as the upper
            // limit.
            float alpha = Mathf.Lerp(1f, 0f, Mathf.Pow(Mathf.Clamp((dist - 20f) / 5f, 0f, 1f), 0.5f));
            textMesh.color = fontColor.WithAlpha(fontColor.a * alpha);
        }

        if (dist > 0) {
            // The pixel offset is scaled with the text so it stays in proportion.
            pos = CameraController.Instance.camera.WorldToScreenPoint(pos) + offset * scale;
            transform.position = pos;
        } else {
            transform.position = new Vector3(0, -100, 0);
        }
    }
}
