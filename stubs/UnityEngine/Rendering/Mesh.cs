// Stand-in for the Unity engine (UnityEngine): Mesh and MeshFilter. The mesh keeps the arrays it is given (physics reads them); nothing is uploaded or drawn.
using System;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
	public enum IndexFormat
	{
		UInt16 = 0,
		UInt32 = 1
	}
}

namespace UnityEngine
{
	public sealed class Mesh : Object
	{
		Vector3[] m_Vertices = new Vector3[0];
		int[] m_Triangles = new int[0];

		/// <summary>Bumped whenever the geometry changes, so colliders know to rebuild; changes counts every mesh's.</summary>
		internal int version;
		internal static int changes;

		public Vector3[] vertices { get => (Vector3[])m_Vertices.Clone(); set { m_Vertices = (Vector3[])value.Clone(); version = ++changes; } }
		public int[] triangles { get => (int[])m_Triangles.Clone(); set { m_Triangles = (int[])value.Clone(); version = ++changes; } }
		public Vector2[] uv { get; set; }
		public Vector2[] uv2 { get; set; }
		public Vector2[] uv3 { get; set; }
		public IndexFormat indexFormat { get; set; }
		public int subMeshCount => m_Triangles.Length > 0 ? 1 : 0;

		internal Vector3[] rawVertices => m_Vertices;
		internal int[] rawTriangles => m_Triangles;

		public uint GetIndexCount(int submesh) => (uint)m_Triangles.Length;
		public void RecalculateNormals() { }

		public void Clear()
		{
			m_Vertices = new Vector3[0];
			m_Triangles = new int[0];
			uv = uv2 = uv3 = null;
			version = ++changes;
		}

		/// <summary>The box around the vertices, in the mesh's own space.</summary>
		internal Bounds localBounds
		{
			get
			{
				if (m_Vertices.Length == 0)
					return new Bounds(Vector3.zero, Vector3.zero);
				Vector3 min = m_Vertices[0], max = min;
				foreach (Vector3 v in m_Vertices)
				{
					min = new Vector3(Math.Min(min.x, v.x), Math.Min(min.y, v.y), Math.Min(min.z, v.z));
					max = new Vector3(Math.Max(max.x, v.x), Math.Max(max.y, v.y), Math.Max(max.z, v.z));
				}
				return new Bounds((min + max) * 0.5f, max - min);
			}
		}
	}

	public sealed class MeshFilter : Component
	{
		public Mesh sharedMesh { get; set; }

		/// <summary>As in Unity, reading an empty filter's mesh gives it a new one.</summary>
		public Mesh mesh
		{
			get => sharedMesh != null ? sharedMesh : sharedMesh = new Mesh();
			set => sharedMesh = value;
		}
	}
}
