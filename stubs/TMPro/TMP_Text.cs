// Stand-in for TextMesh Pro (TMPro): the text components (TMP_Text, TextMeshProUGUI), their text info and the font asset.
// They hold what is set on them; no text is laid out or drawn, so textInfo keeps its defaults and no link is ever hit.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
	public abstract class TMP_Text : MaskableGraphic
	{
		public string text { get; set; } = "";
		public TMP_FontAsset font { get; set; }
		public Material fontMaterial { get; set; }
		public float fontSize { get; set; } = 36f;
		public float fontSizeMin { get; set; } = 18f;
		public float fontSizeMax { get; set; } = 72f;
		public bool enableAutoSizing { get; set; }
		public FontStyles fontStyle { get; set; }
		public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
		public bool enableWordWrapping { get; set; } = true;
		public TextOverflowModes overflowMode { get; set; }
		public Vector4 margin { get; set; }
		public int pageToDisplay { get; set; } = 1;
		public int maxVisibleCharacters { get; set; } = 99999;
		public TMP_TextInfo textInfo { get; } = new TMP_TextInfo();

		public void SetText(string sourceText, bool syncTextInputBox = true) => text = sourceText;
	}

	public class TextMeshProUGUI : TMP_Text
	{
		/// <summary>Nothing to rebuild: no mesh is made.</summary>
		public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false) { }
	}

	public class TMP_TextInfo
	{
		public int pageCount;
		public TMP_LinkInfo[] linkInfo = new TMP_LinkInfo[0];
	}

	public struct TMP_LinkInfo
	{
		public string GetLinkID() => string.Empty;
	}

	public static class TMP_TextUtilities
	{
		/// <summary>No text is laid out, so no link is under any point: -1.</summary>
		public static int FindIntersectingLink(TMP_Text text, Vector3 position, Camera camera) => -1;
	}

	public class TMP_FontAsset : ScriptableObject { }
}
