/*
 * Wraps a TextMeshProUGUI label with chainable setters, each of which writes one mesh property and
 * returns the same instance. SetText also keeps a tag-free copy in strippedText: sprite tags
 * become '@', <br> becomes a newline and every other angle-bracket tag is dropped. fontColor keeps
 * the unscaled colour, so SetFontColor and SetAlphaScale both rebuild the shown colour from it and
 * the inherited alphaScale.
 */
using UnityEngine;
using TMPro;
using System.Text.RegularExpressions;

public class UITextBehavior : UIElementBehavior {

	/// <summary>
	/// Last string given to SetText, so a repeat call with the same text skips the mesh write and
	/// the stripping.
	/// </summary>
	private string currentText;

	public TextMeshProUGUI textMesh;
	public string strippedText { get; private set; }
	public Color fontColor { get; private set; }

	protected override void Awake() {
		base.Awake();			
		// Falls back to the first TextMeshProUGUI below this object when none was assigned; the
		// setters below use textMesh with no null check.
		if (textMesh == null) { textMesh = GetComponentInChildren<TextMeshProUGUI>(); }
		if (textMesh != null) {			
			// Captured before any alpha scaling, so later fades start from the authored colour.
			fontColor = textMesh.color;
		}
	}	

	public virtual UITextBehavior SetText(string text) {
		if (currentText == text) { return this; }

		currentText = text;
		textMesh.text = text;
		strippedText = text;
		// Stripping runs only when a '<' is present; a null text leaves strippedText null.
		if (strippedText != null && strippedText.IndexOf('<') >= 0) {
			// Sprites and line breaks are converted before the generic pass, which would otherwise
			// delete them. Each Replace swaps every copy of the matched tag and the loop matches
			// again until none remain; e.g. "A<sprite=1>B<br>C<b>D</b>" becomes "A@B", a newline,
			// then "CD".
			Match match = Regex.Match(strippedText, "<sprite.*?>", RegexOptions.IgnoreCase);
			while (match.Success) {
				strippedText = strippedText.Replace(match.Value, "@");
				match = Regex.Match(strippedText, "<sprite.*?>", RegexOptions.IgnoreCase);
			}

			match = Regex.Match(strippedText, "<br>", RegexOptions.IgnoreCase);
			while (match.Success) {
				strippedText = strippedText.Replace(match.Value, "\n");
				match = Regex.Match(strippedText, "<br>", RegexOptions.IgnoreCase);
			}

			// The lazy match takes the shortest tag each time, so text between two tags survives;
			// a '<' with no later '>' is left in place.
			match = Regex.Match(strippedText, "<.*?>");
			while (match.Success) {
				strippedText = strippedText.Replace(match.Value, "");
				match = Regex.Match(strippedText, "<.*?>");
			}
		}
		return this;
	}

	public UITextBehavior SetMaxVisibleCharacters(int value) {
		textMesh.maxVisibleCharacters = value;		
		return this;
	}

	public override UIElementBehavior SetRaycastTarget(bool enabled) {
		textMesh.raycastTarget = enabled;
		return this;
	}

	public UITextBehavior SetFont(TMP_FontAsset font) {
		textMesh.font = font;		
		return this;
	}

	public UITextBehavior SetFontStyle(FontStyles style) {
		textMesh.fontStyle = style;
		return this;
	}

	public UITextBehavior SetMaterial(Material material) {
		textMesh.fontMaterial = material;		
		return this;
	}

	public virtual UITextBehavior SetFontSize(float size) {
		textMesh.fontSize = size;
		// An explicit size turns auto-sizing off so the given size is the one used.
		textMesh.enableAutoSizing = false;
		return this;
	}

	public UITextBehavior SetAlignment(TextAlignmentOptions alignment) {
		textMesh.alignment = alignment;		
		return this;
	}

	public UITextBehavior SetAutoSize(bool autosize, int minSize = 14, int maxSize = 24) {
		textMesh.fontSizeMin = minSize;
		textMesh.fontSizeMax = maxSize;
		textMesh.enableAutoSizing = autosize;
		return this;
	}

	public UITextBehavior SetWrapping(bool enabled) {
		textMesh.enableWordWrapping = enabled;
		return this;
	}

	public UITextBehavior SetOverflowMode(TextOverflowModes mode) {
		textMesh.overflowMode = mode;
		return this;
	}

	public virtual UITextBehavior SetFontColor(Color color) {
		fontColor = color;
		// The mesh gets the colour passed through ScaleAlpha with the current alphaScale, while
		// fontColor keeps the unscaled value.
		textMesh.color = OctoberUtils.ScaleAlpha(color, alphaScale);
		return this;
	}

	public override UIElementBehavior SetAlphaScale(float alpha) {
		base.SetAlphaScale(alpha);
		// Scales the stored fontColor rather than the mesh's current colour, so every call starts
		// from the same base.
		textMesh.color = OctoberUtils.ScaleAlpha(fontColor, alpha);
		return this;
	}

	public UITextBehavior SetMargins(Vector4 margins) {
		textMesh.margin = margins;
		return this;
	}

	public UITextBehavior SetPage(int page) {
		textMesh.pageToDisplay = page;
		return this;
	}

	public string GetText() {
		// Returns the text with its tags; strippedText holds the tag-free form.
		return textMesh.text;
	}

	public int GetPageCount() {
		// Forces layout now so pageCount reflects text and size changes made since the last mesh
		// update.
		textMesh.ForceMeshUpdate();
		return textMesh.textInfo.pageCount;
	}

	public int GetMaxVisibleCharacters() {
		return textMesh.maxVisibleCharacters;
	}
}
