// Stand-in for the Unity engine (UnityEngine): Material, MaterialPropertyBlock and Shader. Nothing is drawn; properties are kept in a bag so the Get*/HasProperty calls read back what was set.
using System.Collections.Generic;

namespace UnityEngine
{
	/// <summary>Named shader properties as set. Floats and ints share one slot, as do colours and vectors.</summary>
	internal sealed class PropertyBag
	{
		internal readonly Dictionary<string, object> values = new Dictionary<string, object>();

		internal void Set(string name, object value) => values[name] = value;
		internal bool Has(string name) => values.ContainsKey(name);
		internal float GetFloat(string name) => values.TryGetValue(name, out object v) && v is float f ? f : 0f;
		internal Vector4 GetVector(string name) => values.TryGetValue(name, out object v) ? v is Color c ? new Vector4(c.r, c.g, c.b, c.a) : v is Vector4 w ? w : default : default;
		internal Color GetColor(string name) { Vector4 v = GetVector(name); return new Color(v.x, v.y, v.z, v.w); }
		internal void CopyFrom(PropertyBag other) { foreach (var kv in other.values) values[kv.Key] = kv.Value; }
	}

	public class Material : Object
	{
		internal readonly PropertyBag props = new PropertyBag();

		public Material(Shader shader) { this.shader = shader; }

		public Material(Material source)
		{
			name = source.name;
			shader = source.shader;
			enableInstancing = source.enableInstancing;
			mainTexture = source.mainTexture;
			renderQueue = source.renderQueue;
			mainTextureScale = source.mainTextureScale;
			props.CopyFrom(source.props);
		}

		public Shader shader { get; set; }
		public bool enableInstancing { get; set; }
		public Texture mainTexture { get; set; }
		public int renderQueue { get; set; } = -1;
		public Vector2 mainTextureScale { get; set; } = Vector2.one;

		/// <summary>The "_Color" property.</summary>
		public Color color { get => props.GetColor("_Color"); set => props.Set("_Color", value); }

		public bool HasProperty(string name) => props.Has(name);
		public void SetFloat(string name, float value) => props.Set(name, value);
		public void SetInt(string name, int value) => props.Set(name, (float)value);
		public void SetColor(string name, Color value) => props.Set(name, value);
		public void SetVector(string name, Vector4 value) => props.Set(name, value);
		public void SetTexture(string name, Texture value) => props.Set(name, value);
		public void SetMatrix(string name, Matrix4x4 value) => props.Set(name, value);
		public void SetBuffer(string name, ComputeBuffer value) => props.Set(name, value);
		public float GetFloat(string name) => props.GetFloat(name);
		public int GetInt(string name) => (int)props.GetFloat(name);
		public Vector4 GetVector(string name) => props.GetVector(name);
		public void CopyPropertiesFromMaterial(Material mat) => props.CopyFrom(mat.props);
		/// <summary>
		/// Keywords are not stored here, while Unity keeps them on the material so they can be
		/// queried later.
		/// </summary>
		public void EnableKeyword(string keyword) { }
		public void DisableKeyword(string keyword) { }
	}

	public sealed class MaterialPropertyBlock
	{
		internal readonly PropertyBag props = new PropertyBag();

		public void Clear() => props.values.Clear();
		public void SetFloat(string name, float value) => props.Set(name, value);
		public void SetInt(string name, int value) => props.Set(name, (float)value);
		public void SetColor(string name, Color value) => props.Set(name, value);
		public void SetVector(string name, Vector4 value) => props.Set(name, value);
		public Color GetColor(string name) => props.GetColor(name);
	}

	public sealed class Shader : Object
	{
		static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();
		static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
		static readonly PropertyBag globals = new PropertyBag();

		/// <summary>The same Shader object for the same name, as in Unity.</summary>
		public static Shader Find(string name)
		{
			// A Shader is created for any name, so Find never returns null here, unlike Unity,
			// which returns null for a shader it cannot find.
			if (!found.TryGetValue(name, out Shader shader))
				found[name] = shader = new Shader { name = name };
			return shader;
		}

		public static int PropertyToID(string name)
		{
			// IDs here count up from 1 in the order names are first asked for, while Unity assigns
			// its own values, so code must not depend on the numbers.
			if (!ids.TryGetValue(name, out int id))
				ids[name] = id = ids.Count + 1;
			return id;
		}

		public static void SetGlobalFloat(string name, float value) => globals.Set(name, value);
		public static void SetGlobalColor(string name, Color value) => globals.Set(name, value);
		public static void SetGlobalTexture(string name, Texture value) => globals.Set(name, value);
		public static float GetGlobalFloat(string name) => globals.GetFloat(name);
	}
}
