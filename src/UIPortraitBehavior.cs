/*
 * Portrait widget with chainable setters for the role icon, label, highlight and the health and
 * morale bars.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class UIPortraitBehavior : UIImageBehavior {
	public TextMeshProUGUI textMesh;
	public RawImage role;
	public Image highlight;
	public Image health;
	public Image morale;

	public UIPortraitBehavior SetRoleImage(Texture texture) {
		role.texture = texture;
		return this;
	}

	public UIPortraitBehavior SetText(string text) {
		textMesh.text = text;
		return this;
	}

	public UIPortraitBehavior SetTextColor(Color color) {
		textMesh.color = color;
		return this;
	}

	public UIPortraitBehavior SetHighlight(bool enabled) {
		highlight.enabled = enabled;
		return this;
	}

	/// <summary>
	/// Sets the bar's width as a fraction of its parent's width: a parent 80 wide and perc 0.25
	/// give 20.
	/// </summary>
	public UIPortraitBehavior SetHealth(float perc) {
		health.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, health.transform.parent.GetComponent<RectTransform>().rect.width * perc);
		return this;
	}

	public UIPortraitBehavior SetMorale(float perc) {
		morale.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, health.transform.parent.GetComponent<RectTransform>().rect.width * perc);
		return this;
	}

	public UIPortraitBehavior SetMoraleColor(Color color) {
		morale.color = color;
		return this;
	}
}
