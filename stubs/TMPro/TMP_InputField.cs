// Stand-in for TextMesh Pro (TMPro): the text input field. It holds its text and content type; nothing is ever typed
// into it, so it is never focused.
using UnityEngine.UI;

namespace TMPro
{
	public class TMP_InputField : Selectable
	{
		public enum ContentType { Standard = 0, Autocorrected = 1, IntegerNumber = 2 }

		public string text { get; private set; } = "";
		public ContentType contentType { get; set; }
		public bool isFocused => false;

		public void SetTextWithoutNotify(string input) => text = input;
	}
}
