// Stand-in for the Unity engine (UnityEngine): Transform (hierarchy and position/rotation/scale through the parents).
using System.Collections.Generic;

namespace UnityEngine
{
	public class Transform : Component
	{
		internal Transform m_Parent;
		internal List<Transform> m_Children = new List<Transform>();
		internal Vector3 m_LocalPosition;
		internal Quaternion m_LocalRotation = Quaternion.identity;
		internal Vector3 m_LocalScale = Vector3.one;
		internal int m_Moved; // when the physics' grid last took note of a change (ColliderGrid.Moved)

		// RectTransform keeps its x and y as an anchored position.
		internal virtual Vector3 LocalPos { get => m_LocalPosition; set => m_LocalPosition = value; }

		public Vector3 localPosition { get => LocalPos; set { LocalPos = value; ColliderGrid.Moved(this); } }
		public Quaternion localRotation { get => m_LocalRotation; set { m_LocalRotation = value; ColliderGrid.Moved(this); } }
		public Vector3 localScale { get => m_LocalScale; set { m_LocalScale = value; ColliderGrid.Moved(this); } }

		public Vector3 position
		{
			get => m_Parent is null ? LocalPos : m_Parent.ToWorld(LocalPos);
			set { LocalPos = m_Parent is null ? value : m_Parent.ToLocal(value); ColliderGrid.Moved(this); }
		}

		public Quaternion rotation
		{
			get => m_Parent is null ? m_LocalRotation : m_Parent.rotation * m_LocalRotation;
			set { m_LocalRotation = m_Parent is null ? value : Quaternion.Inverse(m_Parent.rotation) * value; ColliderGrid.Moved(this); }
		}

		public Vector3 lossyScale => m_Parent is null ? m_LocalScale : Mul(m_Parent.lossyScale, m_LocalScale);

		public Vector3 forward => rotation * Vector3.forward;
		public Vector3 right => rotation * Vector3.right;
		public Vector3 up => rotation * Vector3.up;

		public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
		{
			this.rotation = rotation;
			this.position = position;
		}

		// A point in this transform's space, in world space.
		internal Vector3 ToWorld(Vector3 p)
		{
			var r = LocalPos + m_LocalRotation * Mul(m_LocalScale, p);
			return m_Parent is null ? r : m_Parent.ToWorld(r);
		}

		// A world point, in this transform's space.
		internal Vector3 ToLocal(Vector3 p)
		{
			if (m_Parent is not null) p = m_Parent.ToLocal(p);
			return Div(Quaternion.Inverse(m_LocalRotation) * (p - LocalPos), m_LocalScale);
		}

		static Vector3 Mul(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
		static Vector3 Div(Vector3 a, Vector3 b) => new Vector3(b.x == 0f ? 0f : a.x / b.x, b.y == 0f ? 0f : a.y / b.y, b.z == 0f ? 0f : a.z / b.z);

		public Transform parent
		{
			get => m_Parent;
			set => SetParent(value, true);
		}

		public void SetParent(Transform parent) => SetParent(parent, true);

		public void SetParent(Transform parent, bool worldPositionStays)
		{
			if (ReferenceEquals(parent, m_Parent)) return;
			bool wasActive = gameObject.activeInHierarchy;
			Vector3 pos = position, scale = lossyScale;
			Quaternion rot = rotation;
			m_Parent?.m_Children.Remove(this);
			m_Parent = parent;
			parent?.m_Children.Add(this);
			if (worldPositionStays)
			{
				m_LocalScale = parent is null ? scale : Div(scale, parent.lossyScale);
				rotation = rot;
				position = pos;
			}
			ColliderGrid.Moved(this);
			if (wasActive != gameObject.activeInHierarchy) gameObject.RefreshTree();
		}

		public int childCount => m_Children.Count;

		/// <summary>
		/// An index out of range throws the List's ArgumentOutOfRangeException here, unlike Unity,
		/// which throws a UnityException saying the child is out of bounds.
		/// </summary>
		public Transform GetChild(int index) => m_Children[index];

		// A direct child by name, or a path of names separated by '/'.
		public Transform Find(string n)
		{
			var t = this;
			foreach (var part in n.Split('/'))
			{
				if (part.Length == 0) continue;
				t = t.m_Children.Find(c => c.name == part);
				if (t is null) return null;
			}
			return t;
		}

		// True for this transform itself and for any transform below p.
		public bool IsChildOf(Transform p)
		{
			for (var t = this; t is not null; t = t.m_Parent)
				if (ReferenceEquals(t, p)) return true;
			return false;
		}

		public int GetSiblingIndex() => m_Parent is null ? 0 : m_Parent.m_Children.IndexOf(this);

		public void SetSiblingIndex(int index)
		{
			// A root transform ignores this here and always reports index 0, unlike Unity, which
			// orders a scene's root objects among themselves as well.
			if (m_Parent is null) return;
			var list = m_Parent.m_Children;
			list.Remove(this);
			list.Insert(System.Math.Clamp(index, 0, list.Count), this);
		}

		public void SetAsFirstSibling() => SetSiblingIndex(0);

		public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

		public void DetachChildren()
		{
			foreach (var child in m_Children.ToArray()) child.SetParent(null, true);
		}
	}
}
