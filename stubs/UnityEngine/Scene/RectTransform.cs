// Stand-in for the Unity engine (UnityEngine): RectTransform (anchors, pivot, size; rect from the size and the parent's rect).
namespace UnityEngine
{
	public sealed class RectTransform : Transform
	{
		public enum Axis { Horizontal = 0, Vertical = 1 }

		public enum Edge { Left = 0, Right = 1, Top = 2, Bottom = 3 }

		internal Vector2 m_AnchorMin = new Vector2(0.5f, 0.5f);
		internal Vector2 m_AnchorMax = new Vector2(0.5f, 0.5f);
		internal Vector2 m_AnchoredPosition;
		internal Vector2 m_SizeDelta = new Vector2(100f, 100f);
		internal Vector2 m_Pivot = new Vector2(0.5f, 0.5f);

		public Vector2 anchorMin { get => m_AnchorMin; set => m_AnchorMin = value; }
		public Vector2 anchorMax { get => m_AnchorMax; set => m_AnchorMax = value; }
		public Vector2 anchoredPosition { get => m_AnchoredPosition; set => m_AnchoredPosition = value; }
		public Vector2 sizeDelta { get => m_SizeDelta; set => m_SizeDelta = value; }
		public Vector2 pivot { get => m_Pivot; set => m_Pivot = value; }

		Vector2 ParentSize => m_Parent is RectTransform p ? new Vector2(p.rect.width, p.rect.height) : Vector2.zero;

		// The point of the parent's rect the anchored position is measured from.
		Vector2 AnchorReference
		{
			get
			{
				if (!(m_Parent is RectTransform p)) return Vector2.zero;
				Rect r = p.rect;
				Vector2 a = m_AnchorMin + Mul(m_AnchorMax - m_AnchorMin, m_Pivot);
				return new Vector2(r.xMin + r.width * a.x, r.yMin + r.height * a.y);
			}
		}

		internal override Vector3 LocalPos
		{
			get { Vector2 a = AnchorReference + m_AnchoredPosition; return new Vector3(a.x, a.y, m_LocalPosition.z); }
			set { m_AnchoredPosition = new Vector2(value.x, value.y) - AnchorReference; m_LocalPosition.z = value.z; }
		}

		public Rect rect
		{
			get
			{
				Vector2 size = Mul(ParentSize, m_AnchorMax - m_AnchorMin) + m_SizeDelta;
				return new Rect(-m_Pivot.x * size.x, -m_Pivot.y * size.y, size.x, size.y);
			}
		}

		public Vector2 offsetMin
		{
			get => m_AnchoredPosition - Mul(m_SizeDelta, m_Pivot);
			set
			{
				Vector2 d = value - offsetMin;
				m_SizeDelta = m_SizeDelta - d;
				m_AnchoredPosition = m_AnchoredPosition + Mul(d, Vector2.one - m_Pivot);
			}
		}

		public Vector2 offsetMax
		{
			get => m_AnchoredPosition + Mul(m_SizeDelta, Vector2.one - m_Pivot);
			set
			{
				Vector2 d = value - offsetMax;
				m_SizeDelta = m_SizeDelta + d;
				m_AnchoredPosition = m_AnchoredPosition + Mul(d, m_Pivot);
			}
		}

		public void SetSizeWithCurrentAnchors(Axis axis, float size)
		{
			Vector2 stretch = Mul(ParentSize, m_AnchorMax - m_AnchorMin);
			if (axis == Axis.Horizontal) m_SizeDelta.x = size - stretch.x;
			else m_SizeDelta.y = size - stretch.y;
		}

		// Anchors the rect to one edge of the parent, inset from it, with the given size.
		public void SetInsetAndSizeFromParentEdge(Edge edge, float inset, float size)
		{
			bool far = edge == Edge.Right || edge == Edge.Top;
			float anchor = far ? 1f : 0f;
			if (edge == Edge.Left || edge == Edge.Right)
			{
				m_AnchorMin.x = m_AnchorMax.x = anchor;
				m_SizeDelta.x = size;
				m_AnchoredPosition.x = far ? -inset - size * (1f - m_Pivot.x) : inset + size * m_Pivot.x;
			}
			else
			{
				m_AnchorMin.y = m_AnchorMax.y = anchor;
				m_SizeDelta.y = size;
				m_AnchoredPosition.y = far ? -inset - size * (1f - m_Pivot.y) : inset + size * m_Pivot.y;
			}
		}

		// Bottom-left, top-left, top-right, bottom-right, in world space.
		public void GetWorldCorners(Vector3[] fourCornersArray)
		{
			// A null array or one shorter than four throws here, unlike Unity, which logs an error
			// and returns without writing anything.
			Rect r = rect;
			fourCornersArray[0] = ToWorld(new Vector3(r.xMin, r.yMin, 0f));
			fourCornersArray[1] = ToWorld(new Vector3(r.xMin, r.yMax, 0f));
			fourCornersArray[2] = ToWorld(new Vector3(r.xMax, r.yMax, 0f));
			fourCornersArray[3] = ToWorld(new Vector3(r.xMax, r.yMin, 0f));
		}

		static Vector2 Mul(Vector2 a, Vector2 b) => new Vector2(a.x * b.x, a.y * b.y);
	}
}
