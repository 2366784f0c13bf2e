/*
 * A button with an optional icon. PositionIcon lays the icon out again after every change that
 * affects size, text or the icon itself. The icon either stretches inside a 7-unit inset or takes
 * a fixed size above the label, and in that case the label shrinks to one truncated line. With no
 * icon, the label is centered and wraps across the button. The icon's tint follows the button
 * color unless an icon color was set.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class UIIconButtonBehavior : UIButtonBehavior {

  public RawImage icon;
  public UINicerOutline outline;
  public RawImage tilde;

  /// <summary>
  /// Color.clear means no icon color was set, so the icon follows the button color.
  /// </summary>
  private Color iconColor = Color.clear;
  /// <summary>
  /// float.MaxValue means no size was set, so the icon uses the computed height on that axis.
  /// </summary>
  private float iconWidth = float.MaxValue;
  private float iconHeight = float.MaxValue;
  private bool stretchIcon = false;

  public UIIconButtonBehavior SetTilde(bool tilde) {
    if (this.tilde != null) this.tilde.gameObject.SetActive(tilde);
    return this;
  }

  public UIIconButtonBehavior SetStretchIcon(bool stretchIcon) {
    this.stretchIcon = stretchIcon;
    this.PositionIcon();
    return this;
  }

  public UIIconButtonBehavior SetIconSize(float iconSize) {
    this.iconWidth = iconSize;
    this.iconHeight = iconSize;
    this.PositionIcon();
    return this;
  }

  public UIIconButtonBehavior SetIconWidth(float iconWidth) {
    this.iconWidth = iconWidth;
    this.PositionIcon();
    return this;
  }

  public UIIconButtonBehavior SetIconHeight(float iconHeight) {
    this.iconHeight = iconHeight;
    this.PositionIcon();
    return this;
  }

  public override UIElementBehavior SetColor(Color color) {
    base.SetColor(color);
    // With an icon color set, only the button color's alpha carries over to the icon. Setting the
    // icon color back to Color.clear makes the icon follow the button color again.
    if (iconColor == Color.clear) {
      this.icon.color = color;
    } else {
      this.icon.color = iconColor.WithAlpha(color.a);
    }
    return this;
  }

  private void PositionIcon() {
    if (this.icon.gameObject.activeSelf) {
      if (this.stretchIcon) {
        RectTransform icont = this.icon.transform as RectTransform;
        icont.anchorMin = Vector2.zero;
        icont.anchorMax = Vector2.one;
        icont.anchoredPosition = Vector3.zero;
        icont.offsetMin = new Vector2(7f, 7f);
        icont.offsetMax = new Vector2(-7f, -7f);
      } else {
        float margin = 3f;
        // The usable height is the smaller preferred side minus 6, which is 3 units of margin at
        // each end. Non-empty text takes another 12 units and lifts the bottom margin by 12. A
        // 64×64 button with text gives a height of 46 and a margin of 15.
        float height = Mathf.Min(adb.preferredWidth, adb.preferredHeight) - 6f;
        if (this.textMesh != null) {
          if (this.textMesh.text != null && this.textMesh.text != "") {
            height -= 12f;
            margin += 12f;
          }
          ((RectTransform)this.textMesh.transform).SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, 17f);
          this.textMesh.alignment = TextAlignmentOptions.Baseline;
          this.textMesh.enableWordWrapping = false;
          this.textMesh.overflowMode = TextOverflowModes.Truncate;
        }
        // Width and height each fall back separately to the computed height, so a default icon is
        // square.
        float width = this.iconWidth < float.MaxValue ? this.iconWidth : height;
        float iconH = this.iconHeight < float.MaxValue ? this.iconHeight : height;
        RectTransform icont = this.icon.transform as RectTransform;
        icont.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width);
        // An icon shorter than the computed height is centered in that band: the bottom inset is
        // margin + (height − iconH) / 2.
        icont.SetInsetAndSizeFromParentEdge(
          RectTransform.Edge.Bottom,
          margin + (height - iconH) / 2f,
          iconH
        );
      }
    } else {
      // With no icon, the label takes the full preferred height plus 2, centered and wrapping.
      if (this.textMesh != null) {
        ((RectTransform)this.textMesh.transform).SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, adb.preferredHeight + 2f);
        this.textMesh.alignment = TextAlignmentOptions.Center;
        this.textMesh.enableWordWrapping = true;
        this.textMesh.overflowMode = TextOverflowModes.Overflow;
      }
    }
  }

  public override UITextBehavior SetText(string text) {
    base.SetText(text);
    this.PositionIcon();
    return this;
  }

  public override UIElementBehavior SetWidth(float width) {
    base.SetWidth(width);
    this.PositionIcon();
    return this;
  }

  public override UIElementBehavior SetHeight(float height) {
    base.SetHeight(height);
    this.PositionIcon();
    return this;
  }

  /// <summary>
  /// A null texture hides the icon, which switches the label to the no-icon layout.
  /// </summary>
  public UIIconButtonBehavior SetIcon(Texture image) {
    this.icon.texture = image;
    this.icon.gameObject.SetActive(image != null);
    this.PositionIcon();
    return this;
  }

  public UIIconButtonBehavior SetIconMaterial(Material material) {
    this.icon.material = material;
    return this;
  }

  public UIIconButtonBehavior SetIconColor(Color color) {
    this.iconColor = color;
    this.icon.color = color;
    this.PositionIcon();
    return this;
  }

  public UIIconButtonBehavior SetOutline(bool enabled) {
    this.outline.enabled = enabled;
    return this;
  }

}
