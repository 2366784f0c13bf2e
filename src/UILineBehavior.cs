/*
 * Draws a straight UI line by stretching and rotating a RectTransform: its position is one end,
 * its width the length and its z rotation the angle. SetFrom moves the start while keeping the old
 * end, SetTo moves the end, and both return the instance for chaining. Update rescales thickness
 * by world scale.
 */
using UnityEngine;
using UnityEngine.UI;

public class UILineBehavior : MonoBehaviour
{
    public Image image;

    public UILineBehavior SetFrom(Vector3 from)
    {
        var rt = transform as RectTransform;
        // Recovers the current end point from width minus the 1 added below, so moving the start
        // keeps the end fixed.
        var oldTo = transform.position +
            transform.rotation * new Vector3(Mathf.Max(rt.rect.width - 1f, 0f), 0, 0);
        transform.position = from;
        if (from == oldTo)
        {
            rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, 0f);
            rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, 0f);
        }
        else
        {
            var delta = oldTo - from;
            rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, delta.magnitude + 1f);
            rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, 3f);
            transform.rotation = Quaternion.Euler(0, 0, 180f / Mathf.PI * Mathf.Atan2(delta.y, delta.x));
        }

        return this;
    }

    public UILineBehavior SetTo(Vector3 to)
    {
        var rt = transform as RectTransform;
        if (transform.position == to)
        {
            rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, 0f);
            rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, 0f);
        }
        else
        {
            var delta = to - transform.position;
            rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, delta.magnitude + 1f);
            rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, 3f);
            transform.rotation = Quaternion.Euler(0, 0, 180f / Mathf.PI * Mathf.Atan2(delta.y, delta.x));
        }

        return this;
    }

    public UILineBehavior SetColor(Color color)
    {
        image.color = color;
        return this;
    }

    public void Update()
    {
        var rt = transform as RectTransform;
        // Zero-width lines stay hidden; otherwise thickness shrinks with scale: scale 1 gives 3,
        // scale 0.25 gives Lerp(25, 3, 0.5) = 14.
        if (rt.rect.width > 0)
            rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, Mathf.Lerp(25, 3, Mathf.Pow(transform.lossyScale.x, 0.5f)));
    }
}
