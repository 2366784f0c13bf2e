using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Research progress widget with a caption and a radial or linear fill, all set through chainable
/// setters.
/// </summary>
public class UIResearchProgressBehavior : UIImageBehavior {
	public TextMeshProUGUI caption;
	public Image progress;
	public Image progressTrack;
	public Image background;
	public Image mask;

	public UIResearchProgressBehavior SetCaption(string text) {
		caption.text = text;
		return this;
	}

	public UIResearchProgressBehavior SetCaptionColor(Color color) {
		caption.color = color;
		return this;
	}

	public UIResearchProgressBehavior SetProgress(float amount) {
		// Uses the Image's fillAmount, which expects a value from 0 to 1.
		progress.fillAmount = amount;
		return this;
	}

	public UIResearchProgressBehavior SetProgressColor(Color color) {
		progress.color = color;
		return this;
	}

	/// <summary>
	/// Shows or hides all four progress images together and leaves the caption visible.
	/// </summary>
	public UIResearchProgressBehavior SetProgressEnabled(bool enabled) {
		progress.enabled = enabled;
		background.enabled = enabled;
		progressTrack.enabled = enabled;
		mask.enabled = enabled;
		return this;
	}
}
