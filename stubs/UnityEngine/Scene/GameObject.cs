// Stand-in for the Unity engine (UnityEngine): GameObject, its components and its active state.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	public sealed class GameObject : Object
	{
		internal List<Component> m_Components = new List<Component>();
		internal Transform m_Transform;
		internal bool m_ActiveSelf = true;
		internal int m_Layer;

		public GameObject() : this("New Game Object") { }

		public GameObject(string name)
		{
			m_Name = name;
			m_Transform = new Transform { m_GameObject = this };
			m_Components.Add(m_Transform);
		}

		public Transform transform => m_Transform;
		public GameObject gameObject => this;

		public int layer { get => m_Layer; set => m_Layer = value; }

		public bool activeSelf => m_ActiveSelf;

		public bool activeInHierarchy => m_ActiveSelf && (m_Transform.m_Parent is null || m_Transform.m_Parent.gameObject.activeInHierarchy);

		public void SetActive(bool value)
		{
			if (m_ActiveSelf == value) return;
			m_ActiveSelf = value;
			RefreshTree();
		}

		// Sends Awake/OnEnable/OnDisable to the behaviours of this tree whose state changed.
		internal void RefreshTree()
		{
			var tree = new List<GameObject>();
			CollectTree(tree);
			foreach (var g in tree)
				foreach (var c in g.m_Components.ToArray())
					if (c is Behaviour b) b.Refresh();
		}

		// This object then its children, depth first.
		internal void CollectTree(List<GameObject> into)
		{
			into.Add(this);
			foreach (var child in m_Transform.m_Children) child.gameObject.CollectTree(into);
		}

		public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

		public Component AddComponent(Type componentType)
		{
			if (typeof(Transform).IsAssignableFrom(componentType))
			{
				if (componentType.IsInstanceOfType(m_Transform)) return m_Transform;
				// A RectTransform takes the Transform's place in the hierarchy.
				var old = m_Transform;
				var t = (Transform)Activator.CreateInstance(componentType, true);
				t.m_GameObject = this;
				t.m_Parent = old.m_Parent;
				t.m_Children = old.m_Children;
				t.m_LocalRotation = old.m_LocalRotation;
				t.m_LocalScale = old.m_LocalScale;
				foreach (var child in t.m_Children) child.m_Parent = t;
				if (t.m_Parent is not null) t.m_Parent.m_Children[t.m_Parent.m_Children.IndexOf(old)] = t;
				t.localPosition = old.localPosition;
				m_Components[m_Components.IndexOf(old)] = t;
				m_Transform = t;
				old.m_Destroyed = true;
				ColliderGrid.Moved(old); // its colliders are now under a RectTransform
				return t;
			}
			var c = (Component)Activator.CreateInstance(componentType, true);
			c.m_GameObject = this;
			m_Components.Add(c);
			if (c is Behaviour b)
			{
				EngineLoop.behaviours.Add(b);
				b.Refresh();
			}
			return c;
		}

		public T GetComponent<T>()
		{
			foreach (var c in m_Components)
				if (c is T t) return t;
			return default;
		}

		public Component GetComponent(Type type)
		{
			foreach (var c in m_Components)
				if (type.IsInstanceOfType(c)) return c;
			return null;
		}

		public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

		/// <summary>The object's own components first, active or not; then its active children's (or all with includeInactive).</summary>
		internal T GetComponentInChildren<T>(bool includeInactive)
		{
			// Own components are returned even when this object is inactive, while Unity's
			// GetComponentInChildren returns only components on active objects and gives null
			// there.
			foreach (var c in m_Components)
				if (c is T own) return own;
			var found = new List<T>();
			if (includeInactive || activeInHierarchy) Collect(this, includeInactive, found, true);
			return found.Count > 0 ? found[0] : default;
		}

		public T GetComponentInParent<T>()
		{
			for (var t = m_Transform; t is not null; t = t.m_Parent)
			{
				if (!t.gameObject.activeInHierarchy) continue;
				foreach (var c in t.gameObject.m_Components)
					if (c is T found) return found;
			}
			return default;
		}

		public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

		internal T[] GetComponentsInChildren<T>(bool includeInactive)
		{
			var found = new List<T>();
			if (includeInactive || activeInHierarchy) Collect(this, includeInactive, found, false);
			return found.ToArray();
		}

		internal T[] GetComponents<T>()
		{
			var found = new List<T>();
			foreach (var c in m_Components)
				if (c is T t) found.Add(t);
			return found.ToArray();
		}

		static bool Collect<T>(GameObject g, bool includeInactive, List<T> into, bool firstOnly)
		{
			if (!includeInactive && !g.m_ActiveSelf) return false;
			foreach (var c in g.m_Components)
				if (c is T t) { into.Add(t); if (firstOnly) return true; }
			foreach (var child in g.m_Transform.m_Children)
				if (Collect(child.gameObject, includeInactive, into, firstOnly)) return true;
			return false;
		}
	}
}
