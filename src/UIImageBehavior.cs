/*
 * Wraps a RawImage with chainable setters for texture, color, material, UV flipping, scale,
 * outline and shadow. If no image is assigned, the first RawImage among the children is used,
 * found in Awake or on first use through resolvedImage. The color is kept in its own field so
 * SetAlphaScale can reapply it times the current alpha scale.
 */
using UnityEngine;
using UnityEngine.UI;

public class UIImageBehavior : UIElementBehavior {

  public RawImage image;
  protected RawImage resolvedImage {
    get {
      // Resolving lazily covers calls made before Awake has run.
      if (image == null) image = this.GetComponentInChildren<RawImage>();
      return image;
    }
  }

  protected override void Awake() {
    base.Awake();
    if (image == null) image = this.GetComponentInChildren<RawImage>();
  }

  private Color color = Color.white;

  public override UIElementBehavior SetRaycastTarget(bool enabled) {
    this.resolvedImage.raycastTarget = enabled;
    return base.SetRaycastTarget(enabled);
  }

  public UIImageBehavior AddOutline() {
    // Adds an outline only if none exists. GetOutline also creates one when missing, but gives it
    // the manager's outline color, while this keeps the component's defaults.
    if (this.GetComponent<UINicerOutline>() == null) this.gameObject.AddComponent<UINicerOutline>();
    return this;
  }

  public UINicerOutline GetOutline() {
    var outline = this.GetComponent<UINicerOutline>();
    if (outline == null) {
      outline = this.gameObject.AddComponent<UINicerOutline>();
      outline.effectColor = ManagerBehavior.Instance.outlineColor;
    }
    return outline;
  }

  public UIImageBehavior RemoveOutline() {
    var outline = this.GetComponent<UINicerOutline>();
    // Compared as a plain object reference, not through Unity's overloaded equality.
    if ((object)outline != null) Object.Destroy(outline);
    return this;
  }

  public UIImageBehavior AddShadow() {
    if (this.GetComponent<UINicerShadow>() == null) this.gameObject.AddComponent<UINicerShadow>();
    return this;
  }

  public UINicerShadow GetShadow() {
    var shadow = this.GetComponent<UINicerShadow>();
    if (shadow == null) shadow = this.gameObject.AddComponent<UINicerShadow>();
    return shadow;
  }

  public UIImageBehavior RemoveShadow() {
    var shadow = this.GetComponent<UINicerShadow>();
    if ((object)shadow != null) Object.Destroy(shadow);
    return this;
  }

  public UIImageBehavior SetScale(float scale) {
    this.transform.localScale = Vector3.one * scale;
    return this;
  }

  public UIImageBehavior SetTexture(Texture texture) {
    if (this.resolvedImage != null) {
      // A null texture is replaced by the shared blank texture.
      this.resolvedImage.texture = texture != null ? texture : ManagerBehavior.Instance.BlankTexture;
    }
    return this;
  }

  public UIImageBehavior SizeToImage(float scale = 1f) {
    if (this.resolvedImage != null && this.resolvedImage.texture != null) {
      // The size in UI units is the texture's pixel size times scale: a 32×16 texture at scale 2
      // becomes 64×32. Nothing changes when there is no texture.
      this.SetWidth(resolvedImage.texture.width * scale);
      this.SetHeight(resolvedImage.texture.height * scale);
    }
    return this;
  }

  public UIImageBehavior FlipX() {
    // Swapping the horizontal UV bounds mirrors the image; a second call restores it. This uses
    // the image field directly rather than resolvedImage.
    Rect rect = this.image.uvRect;
    rect.xMin = this.image.uvRect.xMax;
    rect.xMax = this.image.uvRect.xMin;
    this.image.uvRect = rect;
    return this;
  }

  public UIImageBehavior FlipY() {
    Rect rect = this.image.uvRect;
    rect.yMin = this.image.uvRect.yMax;
    rect.yMax = this.image.uvRect.yMin;
    this.image.uvRect = rect;
    return this;
  }

  public UIImageBehavior SetColor(Color color) {
    this.color = color;
    if (this.resolvedImage != null) {
      // The stored color keeps its own alpha; only what the image shows is multiplied by
      // alphaScale.
      this.resolvedImage.color = color.ScaleAlpha(this.alphaScale);
    }
    return this;
  }

  public override UIElementBehavior SetAlphaScale(float alpha) {
    base.SetAlphaScale(alpha);
    // Reapplies the stored color, so later alpha changes never build on an already scaled alpha.
    this.resolvedImage.color = this.color.ScaleAlpha(alpha);
    return this;
  }

  public UIImageBehavior SetMaterial(Material material) {
    if (this.resolvedImage != null) {
      this.resolvedImage.material = material;
    }
    return this;
  }

}
