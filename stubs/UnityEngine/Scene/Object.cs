// Stand-in for the Unity engine (UnityEngine): the base Object (fake null, Destroy, Instantiate), ScriptableObject, TrackedReference.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
	public class Object
	{
		internal string m_Name = ""; // as in Unity, an object made without a name has an empty one
		internal bool m_Destroyed;

		// A component's name is its GameObject's name.
		public string name
		{
			get => this is Component c ? c.gameObject.m_Name : m_Name;
			set { if (this is Component c) c.gameObject.m_Name = value; else m_Name = value; }
		}

		// Fake null: a destroyed object compares equal to null and converts to false.
		public static bool operator ==(Object a, Object b)
		{
			if (a is null || b is null) return IsNull(a) && IsNull(b);
			return ReferenceEquals(a, b);
		}

		public static bool operator !=(Object a, Object b) => !(a == b);

		public static implicit operator bool(Object o) => !IsNull(o);

		static bool IsNull(Object o) => o is null || o.m_Destroyed;

		public override string ToString() => name + " (" + GetType().FullName + ")";

		// Destroy happens at the end of the frame (or after t seconds of game time).
		public static void Destroy(Object obj) => Destroy(obj, 0f);

		public static void Destroy(Object obj, float t)
		{
			if (obj is not null) EngineLoop.QueueDestroy(obj, Time.time + t);
		}

		public static void DestroyImmediate(Object obj)
		{
			if (obj is not null) DestroyNow(obj);
		}

		internal static void DestroyNow(Object obj)
		{
			if (obj.m_Destroyed) return;
			switch (obj)
			{
				case GameObject go:
					var tree = new List<GameObject>();
					go.CollectTree(tree);
					foreach (var g in tree)
						foreach (var c in g.m_Components.ToArray())
							if (c is Behaviour b && b.m_Notified) { b.m_Notified = false; EngineLoop.Send(b, EngineLoop.OnDisable); }
					foreach (var g in tree)
						foreach (var c in g.m_Components.ToArray())
							if (c is Behaviour b && b.m_Awoken) EngineLoop.Send(b, EngineLoop.OnDestroy);
					go.m_Transform.m_Parent?.m_Children.Remove(go.m_Transform);
					foreach (var g in tree)
					{
						g.m_Destroyed = true;
						foreach (var c in g.m_Components) c.m_Destroyed = true;
					}
					break;
				case Transform t:
					Debug.LogError("Can't destroy the Transform component of '" + t.name + "'. Destroy the GameObject instead.");
					break;
				case Component comp:
					if (comp is Behaviour beh)
					{
						if (beh.m_Notified) { beh.m_Notified = false; EngineLoop.Send(beh, EngineLoop.OnDisable); }
						if (beh.m_Awoken) EngineLoop.Send(beh, EngineLoop.OnDestroy);
					}
					comp.gameObject.m_Components.Remove(comp);
					comp.m_Destroyed = true;
					break;
				default:
					// Any other object, a ScriptableObject among them, is only flagged here and
					// gets no OnDisable or OnDestroy, unlike Unity, which sends both when a
					// ScriptableObject is destroyed.
					obj.m_Destroyed = true;
					break;
			}
		}

		public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, null);

		public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Clone(original, position, rotation);

		// A GameObject or Component clones its whole GameObject tree; references into the tree point at the clones.
		static Object Clone(Object original, Vector3? position, Quaternion? rotation)
		{
			GameObject root = original as GameObject ?? (original as Component)?.gameObject;
			var map = new Dictionary<Object, Object>();
			if (root is null)
			{
				// A null original fails here with a NullReferenceException from GetType, unlike
				// Unity, which throws an ArgumentException when asked to instantiate null.
				var copy = (Object)RuntimeHelpers.GetUninitializedObject(original.GetType());
				map[original] = copy;
				CopyFields(original, copy, map);
				copy.m_Name = original.m_Name + "(Clone)";
				return copy;
			}
			var tree = new List<GameObject>();
			root.CollectTree(tree);
			foreach (var g in tree)
			{
				map[g] = (GameObject)RuntimeHelpers.GetUninitializedObject(typeof(GameObject));
				foreach (var c in g.m_Components) map[c] = (Object)Activator.CreateInstance(c.GetType(), true);
			}
			foreach (var pair in map)
			{
				CopyFields(pair.Key, pair.Value, map);
				if (pair.Value is Behaviour b) { b.m_Awoken = false; b.m_Notified = false; b.m_Started = false; }
			}
			var clone = (GameObject)map[root];
			clone.m_Name = root.m_Name + "(Clone)";
			clone.m_Transform.m_Parent = null;
			if (position.HasValue) clone.m_Transform.SetPositionAndRotation(position.Value, rotation.Value);
			foreach (var g in tree)
				foreach (var c in ((GameObject)map[g]).m_Components)
					if (c is Behaviour b) EngineLoop.behaviours.Add(b);
			clone.RefreshTree();
			return map[original];
		}

		// Copies every instance field: references to cloned objects are remapped, arrays and lists are copied
		// (their elements remapped), and other objects the clone's constructor made fresh are kept.
		static void CopyFields(Object from, Object to, Dictionary<Object, Object> map)
		{
			for (var type = from.GetType(); type != typeof(object); type = type.BaseType)
			{
				foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
				{
					object v = f.GetValue(from);
					if (v is Object o) v = map.TryGetValue(o, out var m) ? m : o;
					else if (v is Array a)
					{
						var arr = (Array)a.Clone();
						for (int i = 0; i < arr.Length; i++)
							if (arr.GetValue(i) is Object e && map.TryGetValue(e, out var me)) arr.SetValue(me, i);
						v = arr;
					}
					else if (v is IList list && v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>))
					{
						var copy = (IList)Activator.CreateInstance(v.GetType());
						foreach (var e in list) copy.Add(e is Object oe && map.TryGetValue(oe, out var me) ? me : e);
						v = copy;
					}
					else if (v != null && !(v is string) && !f.FieldType.IsValueType && f.GetValue(to) != null) continue;
					f.SetValue(to, v);
				}
			}
		}
	}

	public class ScriptableObject : Object
	{
		/// <summary>
		/// This stub only constructs the object, unlike Unity's CreateInstance, which also calls
		/// the new object's Awake and OnEnable.
		/// </summary>
		public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
	}

	public class TrackedReference
	{
		public static bool operator ==(TrackedReference a, TrackedReference b) => ReferenceEquals(a, b);
		public static bool operator !=(TrackedReference a, TrackedReference b) => !ReferenceEquals(a, b);
	}
}
