/*
 * Shows a count badge that bobs above another UI element. SetCount writes the number and hides the
 * badge at zero; OnGUI shows it again while the count is positive and element is active, placing
 * it at element's updates anchor.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

[DefaultExecutionOrder(10010)]
public class UIUpdatesBehavior : UIOverlayElementBehavior {

	public Image image;
	public TextMeshProUGUI text;
    private float timingOffset;
    private int count;

    public UIUpdatesBehavior SetCount(int count) {
        // count starts at 0, so SetCount(0) on a new badge returns at once.
        if (this.count == count) { return this; }
        this.count = count;        
        text.SetText(count.ToString());
        if (count == 0) {
            image.gameObject.SetActive(false);
            text.gameObject.SetActive(false);
        }
		return this;
    }

	protected override void Start() {
		base.Start();
		image.color = ManagerBehavior.Instance.updateTextColor;
	}

	protected override void OnDestroy() {
		Manager<UIManager>.Instance.RemoveUpdates(this);
		base.OnDestroy();
	}

	private void OnGUI() {
		// OnGUI runs for several event types; only the Layout pass moves the badge.
		if (Event.current.type != EventType.Layout) { return; }

		if (count > 0 && element != null && element.isActiveAndEnabled) {
			if (!image.gameObject.activeSelf) {
				image.gameObject.SetActive(true);
				text.gameObject.SetActive(true);
			}
			var pos = element.GetUpdatesAnchor();
            // The sine is floored at 0.975, so the offset is zero most of the time; only near each
            // peak does (sin - 0.975) * 40 go from 0 to 1, easing the badge up to 4 units and
            // back, about every 3.14 seconds.
            var offset = EasingFunction.EaseInOutQuad(0f, 4f, (Mathf.Max(Mathf.Sin(Time.realtimeSinceStartup * 2f + timingOffset), 0.975f) - 0.975f) * 40f); 
            transform.position = pos + Vector3.up * offset;
		} else {
			if (image.gameObject.activeSelf) {
				image.gameObject.SetActive(false);
				text.gameObject.SetActive(false);
			}
		}
	}
}
