/*
 * Panel that uses the shared window sprite once Awake runs.
 */
using UnityEngine;
using UnityEngine.UI;

public class UIPanelBehavior : UILayoutBehavior {
	public Image image;

	protected override void Awake() {
		base.Awake();
		image.sprite = Manager<UIManager>.Instance.sharedAssets.window;
	}
}
