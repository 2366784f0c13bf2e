/*
 * A UI element that exposes its transform as a RectTransform through rect.
 */
using UnityEngine;

public class UILayerElementBehavior : UIElementBaseBehavior {

  public RectTransform rect {
    get {
      return this.transform as RectTransform;
    }
  }

}
