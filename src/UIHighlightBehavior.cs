/*
 * Pulses a shrinking, fading square over a target UI element in a loop of one second, laid out
 * during the Layout pass of OnGUI. The loop's phase is anchored to the moment the first element is
 * assigned. The behavior registers with the UI manager under its element key in Start and
 * unregisters in OnDestroy. It hides itself whenever the element is missing or inactive.
 */
using UnityEngine;
using UnityEngine.Assertions;
using UnityEngine.UI;

[DefaultExecutionOrder(10000)]
public class UIHighlightBehavior : UIOverlayElementBehavior {

  public const float Length = 0.75f;
  public const float MaxOpacity = 0.09375f;
  public const float FadeInTime = 0.125f;
  public const float FadeOutTime = 0.125f;
  public const float Between = 0.25f;
  public const float Scale = 250f;
  public const float Total = 1f;

  public RawImage image;
  private float timingOffset;

  protected override void SetElement(UIElementBaseBehavior element) {
    if (this.element == null) {
      // The phase is set only when there was no element before, so switching targets keeps the
      // pulse running without a jump.
      timingOffset = Time.realtimeSinceStartup;
    }
    base.SetElement(element);
  }

  protected override void Start() {
    base.Start();
    image.texture = Manager<UIManager>.Instance.sharedAssets.highlight;
    Manager<UIManager>.Instance.AddHighlightBehavior(elementKey, this);
  }

  protected override void OnDestroy() {
    Manager<UIManager>.Instance.RemoveHighlightBehavior(elementKey, this);
    base.OnDestroy();
  }

  void OnGUI() {
    if (Event.current.type == EventType.Layout) {
      if (element != null && element.isActiveAndEnabled) {
        image.enabled = true;
        // num falls from 1 to 0 over each second counted from timingOffset.
        float num = Mathf.Lerp(1f, 0f, ((Time.realtimeSinceStartup - timingOffset) % UIHighlightBehavior.Total) / UIHighlightBehavior.Total);
        RectTransform rectTransform = element.transform as RectTransform;
        RectTransform rectTransform2 = transform as RectTransform;
        rectTransform2.SetPositionAndRotation(
          rectTransform.position,
          Quaternion.identity
        );
        float num2 = num * 1f;
        // The side length is 250 × (num − 0.25) / 0.75. It is 250 at the start of a cycle and
        // shrinks to 0 when num reaches 0.25.
        rectTransform2.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, 250f * ((num2 - UIHighlightBehavior.Between) / UIHighlightBehavior.Length));
        rectTransform2.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, 250f * ((num2 - UIHighlightBehavior.Between) / UIHighlightBehavior.Length));
        Color col = Color.Lerp(Color.yellow, new Color(1f, 1f, 1f), 0.66f);
        // Alpha runs in time order. It ramps from 0 up to MaxOpacity while num goes from 1 to
        // 0.875, holds there down to 0.375, then ramps back to 0 by 0.25. The last quarter second
        // is hidden.
        if (num2 > 0.875f) {
          image.color = col.WithAlpha((1f - num2) / UIHighlightBehavior.FadeOutTime * UIHighlightBehavior.MaxOpacity);
        } else if (num2 > 0.375f) {
          image.color = col.WithAlpha(UIHighlightBehavior.MaxOpacity);
        } else if (num2 > UIHighlightBehavior.Between) {
          image.color = col.WithAlpha((num2 - UIHighlightBehavior.Between) / UIHighlightBehavior.FadeInTime * UIHighlightBehavior.MaxOpacity);
        } else {
          image.enabled = false;
        }
      } else {
        image.enabled = false;
      }
    }
  }


}
