// Stand-in for Unity's uGUI package (UnityEngine.UI): layout components (LayoutElement, layout groups,
// ContentSizeFitter, CanvasScaler). They hold their settings; no layout is computed.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
	public class LayoutElement : UIBehaviour
	{
		public bool ignoreLayout { get; set; }
		public float minWidth { get; set; } = -1f;
		public float minHeight { get; set; } = -1f;
		public float preferredWidth { get; set; } = -1f;
		public float preferredHeight { get; set; } = -1f;
	}

	public abstract class LayoutGroup : UIBehaviour
	{
		/// <summary>
		/// Starts null in this stub. Unity's layout groups start with an empty RectOffset, so
		/// there, reading padding.left on a fresh group does not throw.
		/// </summary>
		public RectOffset padding { get; set; }
		public TextAnchor childAlignment { get; set; }
	}

	public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
	{
		public float spacing { get; set; }
	}

	public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { }

	public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }

	public class ContentSizeFitter : UIBehaviour
	{
		public enum FitMode { Unconstrained = 0, MinSize = 1, PreferredSize = 2 }

		public FitMode horizontalFit { get; set; }
		public FitMode verticalFit { get; set; }
	}

	public class CanvasScaler : UIBehaviour
	{
		public float scaleFactor { get; set; } = 1f;
	}
}
