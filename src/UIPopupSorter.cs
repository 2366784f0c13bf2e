/*
 * Reorders its UI children every frame so that children with higher sort keys come first among the
 * siblings.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The high execution order runs this Update after scripts with the default order, so it uses the
/// sort keys from the current frame.
/// </summary>
[DefaultExecutionOrder(20000)]
public class UIPopupSorter : MonoBehaviour {
	private List<UIElementBehavior> children = new List<UIElementBehavior>();

	private void Update() {
		for (int a = 0; a < transform.childCount; ++a) {
			if (transform.GetChild(a).GetComponent<UIElementBehavior>() != null) {
				children.Add(transform.GetChild(a).GetComponent<UIElementBehavior>());
			}
		}

		children.Sort((UIElementBehavior child1, UIElementBehavior child2) => child2.GetSortKey().CompareTo(child1.GetSortKey()));

		for (int a = 0; a < children.Count; ++a) {
			children[a].SetSiblingIndex(a);
		}

		// The list is only scratch space and is emptied every frame.
		children.Clear();
	}
}
