/*
 * Padding layout whose raycast switch affects only its image.
 */
using UnityEngine;
using UnityEngine.UI;

public class UIPaddingBehavior : UILayoutBehavior {
	public Image image;

	public override UIElementBehavior SetRaycastTarget(bool enabled) {
		image.raycastTarget = enabled;
		return this;
	}
}
