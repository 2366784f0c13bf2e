/*
 * Wraps a layout group with chainable setters for alignment, padding and spacing. It makes sure a
 * LayoutElement exists, stored in adb, before any position or size setter passes on to the base
 * version. AddFitter makes the object size itself to its preferred size on both axes.
 */
using UnityEngine;
using UnityEngine.UI;

public class UILayoutBehavior : UIElementBehavior {

  public UILayoutBehavior SetChildAlignment(TextAnchor alignment) {
    // Assumes a LayoutGroup component is on the same object.
    this.GetComponent<LayoutGroup>().childAlignment = alignment;
    return this;
  }

  public override UIElementBehavior SetPosition(Vector3 position) {
    // The LayoutElement is created on demand, so a layout that is never positioned or sized has
    // none.
    if (this.adb == null) this.adb = this.gameObject.AddComponent<LayoutElement>();
    return base.SetPosition(position);
  }

  public override UIElementBehavior SetAnchoredPosition(Vector3 position) {
    if (this.adb == null) this.adb = this.gameObject.AddComponent<LayoutElement>();
    return base.SetAnchoredPosition(position);
  }

  public override UIElementBehavior SetAnchoredPositionWithAnchors(Vector3 position, Vector2 anchorMin, Vector2 anchorMax) {
    if (this.adb == null) this.adb = this.gameObject.AddComponent<LayoutElement>();
    return base.SetAnchoredPositionWithAnchors(position, anchorMin, anchorMax);
  }

  public UILayoutBehavior SetPadding(RectOffset padding) {
    this.GetComponent<LayoutGroup>().padding = padding;
    return this;
  }

  public UILayoutBehavior SetSpacing(float spacing) {
    // Only horizontal or vertical groups match this lookup; other LayoutGroup kinds are not found.
    this.GetComponent<HorizontalOrVerticalLayoutGroup>().spacing = spacing;
    return this;
  }

  public override UIElementBehavior SetWidth(float width) {
    if (this.adb == null) this.adb = this.gameObject.AddComponent<LayoutElement>();
    return base.SetWidth(width);
  }

  public override UIElementBehavior SetHeight(float height) {
    if (this.adb == null) this.adb = this.gameObject.AddComponent<LayoutElement>();
    return base.SetHeight(height);
  }

  public UIElementBehavior AddFitter() {
    var fitter = this.gameObject.AddComponent<ContentSizeFitter>();
    // Preferred size on both axes makes the object shrink or grow to fit its children's preferred
    // layout.
    fitter.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
    fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
    return this;
  }
}
