/*
 * Keeps an overlay attached to a UI element it finds by key through the UIManager each frame. The
 * overlay moves itself into the same layer as that element and stays after that layer's
 * non-overlay children. When the element disappears, it lets go of the element, the window and the
 * layer.
 */
using UnityEngine;

public class UIOverlayElementBehavior : UIElementBehavior {
	public UILayerElementBehavior layer { get; private set; }
	
	protected UIWindowBehavior window;
	protected UIElementBaseBehavior element;
	
	protected string elementKey;

	/// <summary>
	/// Moves back under the canvas before switching layers, so an overlay taken out of a layer
	/// (null) still has a parent. A new layer gets the overlay as its last child.
	/// </summary>
	public void SetLayer(UILayerElementBehavior layer) {
		if (layer == this.layer) {
			return;
		}

		if (this.layer != null) {
			transform.SetParent(ManagerBehavior.Instance.canvas.transform);
		}

		this.layer = layer;

		if (this.layer != null) {
			transform.SetParent(layer.transform);
			transform.SetAsLastSibling();
		}
	}

	protected virtual void SetElement(UIElementBaseBehavior element) {
		this.element = element;
	}

	public UIOverlayElementBehavior SetElementKey(string elementKey) {
		this.elementKey = elementKey;
		return this;
	}

	/// <summary>
	/// Ranks the overlay 0.1 below its window, so a window key of 5 gives 4.9.
	/// </summary>
	public override float GetSortKey() {
		return window != null ? window.GetSortKey() - 0.1f : base.GetSortKey();
	}

	protected virtual void Update() {
		UIElementBaseBehavior element = Manager<UIManager>.Instance.GetGlobal(elementKey);

		if (element != null) {
			if (this.element != element) {
				SetElement(element);
				// The window is looked up again only when the tracked element changes.
				window = this.element.GetComponentInParent<UIWindowBehavior>();
			}

			UILayerElementBehavior layer = element.GetComponentInParent<UILayerElementBehavior>();
				
			if (this.layer != layer) {
				SetLayer(layer);
			} else if (layer != null) {
				// If any non-overlay sibling comes after this overlay, it is moved to the end
				// again.
				int elementIndex = -1;
				int lastNonOverlayIndex = -1;
				
				for (int a = 0; a < layer.transform.childCount; ++a) {
					if (layer.transform.GetChild(a).GetComponent<UIOverlayElementBehavior>() != null) {
						if (layer.transform.GetChild(a).GetComponent<UIOverlayElementBehavior>() == this) {
							elementIndex = a;
						}
					} else {
						lastNonOverlayIndex = a;
					}
				}

				if (lastNonOverlayIndex > elementIndex) {
					SetAsLast();
				}
			}
		} else {
			SetElement(null);
			window = null;
			if (layer != null) {
				SetLayer(null);
			}
		}
	}
}
