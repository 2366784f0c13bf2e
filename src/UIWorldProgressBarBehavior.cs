/*
 * Draws a character's progress bar above it in screen space, tinted from the shared progress-bar
 * assets, sized by progress, and scaled and sorted by camera depth. The character is read every
 * frame, so SetCharacter must be called before the first Update.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// An order of 1001 runs this after the world icons at 1000.
/// </summary>
[DefaultExecutionOrder(1001)]
public class UIWorldProgressBarBehavior : UIElementBehavior {
    public Image background;
    public Image progressBar;

    public CharacterBehavior charBeh { get; private set; }

    public UIWorldProgressBarBehavior SetCharacter(CharacterBehavior charBeh) {
        this.charBeh = charBeh;
        return this;
    }

    public float progress { get; private set; }

    public UIWorldProgressBarBehavior SetProgress(float progress) {
        this.progress = progress;
        return this;
    }

    public Vector3 offset = Vector3.zero;

    float worldSortKey;

    public override float GetSortKey() {
        return worldSortKey;
    }

    public UIWorldProgressBarBehavior SetOffset(Vector3 offset) {
        this.offset = offset;
        return this;
    }

    private void Update() {
        var color = WorldProgressBarUIAssets.Instance.color;
        color.a = 0.75f;
        // Multiplying a Color also multiplies its alpha (0.75 × 0.25), so alpha is set back to
        // 0.75 afterward.
        var background = color * 0.25f;
        background.a = 0.75f;

        this.background.color = background;
        this.progressBar.color = color;
        // Any positive progress shows at least 6 px; for example, with a 120 px background, 0.02
        // gives 6 and not 2.4. Zero progress shows an empty bar.
        this.progressBar.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, progress > 0f ? Mathf.Max(this.background.rectTransform.rect.width * progress, 6f) : 0f);

        var forward = CameraController.Instance.transform.forward;
        worldSortKey = Vector3.Dot(forward, charBeh.transform.position);
        forward.y = 0;
        forward.Normalize();
        var pos = charBeh.transform.position + Quaternion.LookRotation(forward, Vector3.up) * charBeh.WorldUIOffset(this);
        var dist = CameraController.Instance.ForwardDist(pos);

        // Scale runs from 1 at distance 2 down to 0.375 at distance 50 on a square-root curve. A
        // point exactly at the camera plane still gets a screen position.
        float scale = Mathf.Lerp(1f, 0.375f, Mathf.Pow(Mathf.Clamp((dist - 2f) / 48f, 0f, 1f), 0.5f));
        transform.localScale = Vector3.one * scale;

        if (dist >= 0f) {
            transform.position = CameraController.Instance.camera.WorldToScreenPoint(pos) + offset * scale;
        } else {
            transform.position = new Vector3(0, -100, 0);
        }
    }
}
