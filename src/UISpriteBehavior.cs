/*
 * Drives a UI Image, keeping the unscaled color in its own field so that alpha scaling is always
 * applied to that stored color and not to the image's already scaled color.
 */
using UnityEngine;
using UnityEngine.UI;

public class UISpriteBehavior : UIElementBehavior {
    public Image image;
    Color color;

    protected override void Awake() {
        base.Awake();
        // Seeds the stored color from the image, so a later SetAlphaScale keeps the color the
        // image started with.
        color = image.color;
    }

    public override UIElementBehavior SetRaycastTarget(bool enabled) {
        image.raycastTarget = enabled;
        return base.SetRaycastTarget(enabled);
    }

    public UISpriteBehavior AddOutline() {
        // The check keeps repeated calls from stacking several Outline components.
        if (GetComponent<Outline>() == null) {
            gameObject.AddComponent<Outline>();
        }
        return this;
    }

    public UISpriteBehavior RemoveOutline() {
        Outline o;
        if ((o = GetComponent<Outline>()) != null) {
            Destroy(o);
        }
        return this;
    }

    public UISpriteBehavior SetScale(float scale) {
        transform.localScale = Vector3.one * scale;
        return this;
    }

    public UISpriteBehavior SetSprite(Sprite sprite) {
        // A null sprite falls back to the manager's blank sprite.
        image.sprite = sprite != null ? sprite : ManagerBehavior.Instance.BlankSprite;
        return this;
    }

    public UISpriteBehavior SetColor(Color color) {
        this.color = color;
        // The color is kept unscaled, and the image shows it scaled by the current alphaScale.
        image.color = OctoberUtils.ScaleAlpha(color, alphaScale);
        return this;
    }

    public override UIElementBehavior SetAlphaScale(float alpha) {
        base.SetAlphaScale(alpha);
        image.color = OctoberUtils.ScaleAlpha(color, alpha);
        return this;
    }

    public UISpriteBehavior SetMaterial(Material material) {
        image.material = material;
        return this;
    }
}
