using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.Events;
using TMPro;

/// <summary>
/// Pannable, zoomable view whose content eases toward a target position and zoom each frame instead
/// of jumping.
/// </summary>
public class UIScrollView : UIElementBehavior {
    public enum Axis {
        Horizontal = 0x1,
        Vertical = 0x2,
        Both = Horizontal | Vertical
    }

    private const float ZoomScaleFactor = 1f;
    private const float EASE_FACTOR = 10f;

    private Color color = Color.white;
    public Image image;

    public RectTransform viewport;
    public UIElementBehavior content;
    public Action onViewChange { get; private set; }

    public UIScrollView AddOnViewChange(Action onViewChange) {
        this.onViewChange += onViewChange;
        return this;
    }

    public UIScrollView SetSprite(Sprite sprite) {
        image.sprite = sprite != null ? sprite : ManagerBehavior.Instance.BlankSprite;
        return this;
    }

    public UIScrollView SetColor(Color color) {
        this.color = color;
        image.color = OctoberUtils.ScaleAlpha(color, alphaScale);
        return this;
    }

    public override UIElementBehavior SetAlphaScale(float alpha) {
        base.SetAlphaScale(alpha);
        image.color = OctoberUtils.ScaleAlpha(color, alpha);
        return this;
    }

    // These are the two accessors providing a layer of indirection over the
    // target data member.
    private Vector3 target = Vector3.zero;
    /// <summary>
    /// Position half of the target; z is cleared so it never leaks the zoom into screen-space math.
    /// </summary>
    private Vector3 targetPos {
        get {
            Vector3 pos = target;
            pos.z = 0;
            return pos;
        }
        set {
            target.x = value.x;
            target.y = value.y;
        }
    }

    /// <summary>
    /// Zoom half of the target, stored in z so one vector distance covers both pan and zoom easing.
    /// </summary>
    private float desiredZoom {
        get {
            return target.z / ZoomScaleFactor;
        }
        set {
            target.z = value * ZoomScaleFactor;
        }
    }

    public UIScrollView SetPadding(RectOffset offset) {
        viewport.offsetMin = new Vector2(offset.left, offset.bottom);
        viewport.offsetMax = new Vector2(-offset.right, -offset.top);

        return this;
    }

    public void SetZoom(float desiredZoom, bool mouseBased = false, bool instant = true) {
        if (mouseBased) {
            // I want to move the target to being closer to where it
            // was if it were the same proportion between the edges,
            // but where the mouse is adjusted for the new zoom level.
            Vector3 amountBefore = (targetPos - Input.mousePosition) / this.desiredZoom;
            targetPos = Input.mousePosition + amountBefore * desiredZoom;
        } else {
            // Without a mouse anchor, zoom starts from where the content is now rather than from a
            // pending target.
            targetPos = content.transform.position;
        }
        this.desiredZoom = desiredZoom;
        // Instant mode skips easing, so the view-change callback has to fire here because Update
        // will see no distance.
        if (instant) {
            content.transform.position = targetPos;
            content.transform.localScale = new Vector3(desiredZoom,
                desiredZoom, desiredZoom);
            if (onViewChange != null) {
                onViewChange();
            }
        }
    }

    public override void OnScroll(PointerEventData data) {
        // Clamp keeps the resulting zoom between 0.05 and 1; each wheel step changes zoom by 40%
        // of the current zoom.
        float zoomDelta = Mathf.Clamp(
            data.scrollDelta.y * desiredZoom * .4f,
            .05f - desiredZoom, 1 - desiredZoom /* max zoom: 1 */);
        SetZoom(desiredZoom + zoomDelta, true, false);
    }

    public override void OnDrag(PointerEventData eventData) {
        // If an ease is still in progress, restart from the content's actual state so the drag is
        // not added to a stale target.
        if (desiredZoom != content.transform.localScale.x) {
            desiredZoom = content.transform.localScale.x;
            targetPos = content.transform.position;
        }
        targetPos += new Vector3(eventData.delta.x, eventData.delta.y);
    }

    // Use this for initialization
    protected override void Start() {
        base.Start();
        targetPos = content.transform.position;
        desiredZoom = content.transform.localScale.x;
    }

    // Update is called once per frame
    public void Update() {
        // Content state packed the same way as target, with zoom in z.
        Vector3 contentPos = new Vector3(
            content.transform.position.x,
            content.transform.position.y,
            content.transform.localScale.x * ZoomScaleFactor);
        Vector3 deltaPos = target - contentPos;

        float distance = deltaPos.magnitude;
        if (distance > 0) {
            deltaPos /= distance;

            // A constant Ease Out animation would look like it slowed down
            // halfway towards the target. (since the velocity is halved)
            // We instead want the velocity to be halved until it reaches the
            // target.
            distance = Mathf.Min(EASE_FACTOR * distance * Time.unscaledDeltaTime, distance);

            var ds = deltaPos * distance;
            ds.z = 0;
            content.transform.position += ds;

            // The zoom part of the same step, converted back from z units to scale.
            float ds2 = deltaPos.z * distance / ZoomScaleFactor;
            content.transform.localScale = new Vector3(
                content.transform.localScale.x + ds2,
                content.transform.localScale.x + ds2,
                content.transform.localScale.x + ds2);

            if (onViewChange != null) {
                onViewChange();
            }
        }
    }
}
