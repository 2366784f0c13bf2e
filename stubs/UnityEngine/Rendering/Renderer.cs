// Stand-in for the Unity engine (UnityEngine): Renderer, MeshRenderer and SkinnedMeshRenderer. Nothing is drawn; materials and property blocks are kept, and bounds come from the mesh and the transform.
using System;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
	public enum ShadowCastingMode
	{
		Off = 0,
		On = 1,
		TwoSided = 2,
		ShadowsOnly = 3
	}
}

namespace UnityEngine
{
	public enum MotionVectorGenerationMode
	{
		ForceNoMotion = 2
	}

	public class Renderer : Component
	{
		// Replaced, never changed in place, so a copied renderer cannot change its original's array.
		Material[] materials = new Material[0];
		bool instanced;
		MaterialPropertyBlock block;

		public bool enabled { get; set; } = true;
		public bool forceRenderingOff { get; set; }
		public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
		public MotionVectorGenerationMode motionVectorGenerationMode { get; set; }

		/// <summary>A copy of the array, as in Unity.</summary>
		public Material[] sharedMaterials { get => (Material[])materials.Clone(); set => materials = (Material[])value.Clone(); }

		public Material sharedMaterial
		{
			get => materials.Length > 0 ? materials[0] : null;
			set { Material[] m = materials.Length > 0 ? (Material[])materials.Clone() : new Material[1]; m[0] = value; materials = m; }
		}

		/// <summary>The first read gives this renderer its own copy of the shared material.</summary>
		public Material material
		{
			get
			{
				if (!instanced && sharedMaterial != null)
				{
					sharedMaterial = new Material(materials[0]) { name = materials[0].name + " (Instance)" };
					instanced = true;
				}
				return sharedMaterial;
			}
		}

		public void SetPropertyBlock(MaterialPropertyBlock properties)
		{
			block = new MaterialPropertyBlock();
			block.props.CopyFrom(properties.props);
		}

		public void GetPropertyBlock(MaterialPropertyBlock dest)
		{
			dest.Clear();
			if (block != null)
				dest.props.CopyFrom(block.props);
		}

		public bool HasPropertyBlock() => block != null && block.props.values.Count > 0;

		/// <summary>World-space box around the renderer.</summary>
		public Bounds bounds => WorldBounds(localBox, boundsTransform);

		internal virtual Bounds localBox
		{
			get
			{
				MeshFilter filter = GetComponent<MeshFilter>();
				return filter != null && filter.sharedMesh != null ? filter.sharedMesh.localBounds : new Bounds(Vector3.zero, Vector3.zero);
			}
		}

		internal virtual Transform boundsTransform => transform;

		/// <summary>The axis-aligned box around a local box placed by a transform.</summary>
		internal static Bounds WorldBounds(Bounds local, Transform t)
		{
			Vector3 s = t.lossyScale, c = local.center, e = local.extents;
			Vector3 min = Vector3.positiveInfinity, max = Vector3.negativeInfinity;
			for (int i = 0; i < 8; i++)
			{
				Vector3 corner = new Vector3(c.x + ((i & 1) == 0 ? -e.x : e.x), c.y + ((i & 2) == 0 ? -e.y : e.y), c.z + ((i & 4) == 0 ? -e.z : e.z));
				Vector3 w = t.position + t.rotation * new Vector3(corner.x * s.x, corner.y * s.y, corner.z * s.z);
				min = new Vector3(Math.Min(min.x, w.x), Math.Min(min.y, w.y), Math.Min(min.z, w.z));
				max = new Vector3(Math.Max(max.x, w.x), Math.Max(max.y, w.y), Math.Max(max.z, w.z));
			}
			return new Bounds((min + max) * 0.5f, max - min);
		}
	}

	public class MeshRenderer : Renderer
	{
	}

	public class SkinnedMeshRenderer : Renderer
	{
		public Bounds localBounds { get; set; }
		public Transform rootBone { get; set; }
		public Transform[] bones { get; set; } = new Transform[0];

		public void BakeMesh(Mesh mesh) { }

		internal override Bounds localBox => localBounds;
		internal override Transform boundsTransform => rootBone != null ? rootBone : transform;
	}
}
