/*
 * Each frame, reorders the direct children that have a UIElementBehavior so that, by default,
 * hovered elements come last and the rest are ordered by descending sort key. World elements use
 * camera depth as their key, so nearer ones get later sibling indices.
 */
using System.Collections.Generic;
using UnityEngine;

public class UIWorldSorter : MonoBehaviour {
    public bool boostHovering = true;
    List<UIElementBehavior> children = new List<UIElementBehavior>();

    private void Update() {
        for (int i = 0; i < transform.childCount; i++) {
            UIElementBehavior behavior;
            if ((behavior = transform.GetChild(i).GetComponent<UIElementBehavior>()) != null) {
                children.Add(behavior);
            }
        }

        if (boostHovering) {
            // The hovering comparison is worth ±2 and the key comparison ±1, so hover state always
            // wins. Sibling indices are changed only where they differ, which avoids needless
            // hierarchy updates.
            children.Sort((child1, child2) => child1.hovering.CompareTo(child2.hovering) * 2 + child2.GetSortKey().CompareTo(child1.GetSortKey()));
        } else {
            children.Sort((child1, child2) => child2.GetSortKey().CompareTo(child1.GetSortKey()));
        }
        for (int i = 0; i < children.Count; i++) {
            if (children[i].GetSiblingIndex() != i) {
                children[i].SetSiblingIndex(i);
            }
        }
        children.Clear();
    }
}
