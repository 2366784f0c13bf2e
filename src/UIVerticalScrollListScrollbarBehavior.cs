/*
 * Tells the owning list whether the pointer is over its scrollbar, and stops clicks on the
 * scrollbar from reaching the world.
 */
using UnityEngine;
using UnityEngine.EventSystems;

public class UIVerticalScrollListScrollbarBehavior : UIElementBehavior {
    public UIVerticalScrollList list;

    /// <summary>
    /// Clears the flag on disable so the list does not keep treating a hidden scrollbar as hovered.
    /// </summary>
    protected override void OnDisable() {
        base.OnDisable();

        list.SetHoveringScrollBar(false);
    }

    public override void OnPointerEnter(PointerEventData eventData) {
        base.OnPointerEnter(eventData);

        list.SetHoveringScrollBar(true);
    }

    public override void OnPointerExit(PointerEventData eventData) {
        base.OnPointerExit(eventData);

        list.SetHoveringScrollBar(false);
    }

    public override bool BlockWorldClick() {
        return true;
    }
}
