/*
 * Each frame, sizes the left and right bars, and the top and bottom bars if both are assigned, to
 * fill the canvas space outside a 16:9 area.
 */
using UnityEngine;

public class UIVignetteLetterbox : MonoBehaviour {
    public RectTransform left;
    public RectTransform right;
    public RectTransform top;
    public RectTransform bottom;

    public void Update() {
        RectTransform canvasTransform = ManagerBehavior.Instance.canvas.GetComponent<RectTransform>();

        float width = canvasTransform.rect.width;
        float height = canvasTransform.rect.height;

        // The width a 16:9 area would have at this height; for example, a 2560x1080 canvas gives
        // 1920, so each side bar is 320 wide.
        float idealWidth = height / 9f * 16f;

        left.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, (width - idealWidth) / 2f);
        right.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, (width - idealWidth) / 2f);

        // Top and bottom bars are optional. A 1920x1200 canvas gives an ideal height of 1080, so
        // each bar is 60 tall.
        if (top != null && bottom != null) {
            float idealHeight = width / 16f * 9f;
            top.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, (height - idealHeight) / 2f);
            bottom.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, (height - idealHeight) / 2f);
        }
    }
}
