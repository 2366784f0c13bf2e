/*
 * Draws a need indicator: a bar whose fill width follows a percentage, and two arrow images that
 * show which way and how fast the value is changing. Each setter returns the component, so calls
 * can be chained.
 */
using UnityEngine;
using UnityEngine.UI;

public class UINeedBar : UIElementBehavior {
	public RawImage positive;
	public RawImage negative;
	public Image bar;
	public Image fill;

	/// <summary>
	/// Picks one of three arrow sizes by the size of the trend and puts it on the positive or the
	/// negative image, blanking the other. For example, 0.2 gives the medium arrow on the positive
	/// side, -0.3 gives the large arrow on the negative side, and exactly 0 blanks both.
	/// </summary>
	public UINeedBar SetTrend(float trend) {
		if (trend > 0.25f) {
			positive.texture = Manager<AssetManager>.Instance.needIncreaseLargeTexture;
			negative.texture = ManagerBehavior.Instance.BlankTexture;
		} else if (trend > 0.125f) {
			positive.texture = Manager<AssetManager>.Instance.needIncreaseMediumTexture;
			negative.texture = ManagerBehavior.Instance.BlankTexture;
		} else if (trend > 0) {
			positive.texture = Manager<AssetManager>.Instance.needIncreaseSmallTexture;
			negative.texture = ManagerBehavior.Instance.BlankTexture;
		} else if (trend < -0.25f) {
			positive.texture = ManagerBehavior.Instance.BlankTexture;
			negative.texture = Manager<AssetManager>.Instance.needIncreaseLargeTexture;
		} else if (trend < -0.125f) {
			positive.texture = ManagerBehavior.Instance.BlankTexture;
			negative.texture = Manager<AssetManager>.Instance.needIncreaseMediumTexture;
		} else if (trend < 0) {
			positive.texture = ManagerBehavior.Instance.BlankTexture;
			negative.texture = Manager<AssetManager>.Instance.needIncreaseSmallTexture;
		} else {
			positive.texture = ManagerBehavior.Instance.BlankTexture;
			negative.texture = ManagerBehavior.Instance.BlankTexture;
		}
		
		return this;
	}

	/// <summary>
	/// Turns the fill's parent on, since the parent may have been hidden.
	/// </summary>
	public UINeedBar SetProgress(float percent) {
		fill.transform.parent.gameObject.SetActive(true);
		
		// The width scales only the part of the track beyond 8 units, and those 8 are added back
		// for any non-zero fill. With a 108-wide track, 0.5 gives 58, 1 gives 108, and 0 gives 0,
		// so an empty bar collapses completely instead of showing an 8-unit stub.
		float fillWidth = (fill.transform.parent.GetComponent<RectTransform>().rect.width - 8) * percent;

		if (fillWidth > 0) {
			fillWidth += 8;
		}

		fill.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, fillWidth);
		return this;
	}

	public UINeedBar SetHidden(bool hidden) {
		positive.gameObject.SetActive(!hidden);
		negative.gameObject.SetActive(!hidden);
		bar.gameObject.SetActive(!hidden);
		fill.gameObject.SetActive(!hidden);
		return this;
	}
}
