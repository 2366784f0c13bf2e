// Stand-in for the TriLib model loader plug-in (TriLib): loading a model gives a blank GameObject (missing art is a blank placeholder) with
// the model's faces as its mesh (the vertices and faces of a Wavefront .obj; none for other files), and a collider of them when asked;
// a glTF file's named animations become its clips.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.Json;
using UnityEngine;

namespace TriLib
{
	public class AssetLoaderOptions : ScriptableObject
	{
		public WrapMode AnimationWrapMode;
		public bool GenerateMeshColliders;
		public bool ConvexMeshColliders;
		public bool GenerateMeshRenderers = true;
		public bool AppendToExisting;
		public bool AppendFixRotations;
		public bool DontLoadMaterials;
		public Vector3 RotationAngles;

		public static AssetLoaderOptions CreateInstance() => CreateInstance<AssetLoaderOptions>();
	}

	public class AssetLoader : IDisposable
	{
		/// <summary>Returns the wrapper object when one is given, else a new blank GameObject; either carries the Animation
		/// component that legacy animations load into (a clip for each named animation of a glTF file, nothing is posed),
		/// unless the options turn renderers off a MeshFilter with the model's mesh and a MeshRenderer with a blank material,
		/// and when the options generate mesh colliders and the model has faces, a MeshCollider of them.</summary>
		public GameObject LoadFromMemory(byte[] fileBytes, string filename, AssetLoaderOptions options = null, GameObject wrapperGameObject = null)
		{
			GameObject model = wrapperGameObject != null ? wrapperGameObject : new GameObject();
			Mesh mesh = ReadMesh(fileBytes, filename);
			if (model.GetComponent<Animation>() == null) model.AddComponent<Animation>();
			if (filename.EndsWith(".gltf", StringComparison.OrdinalIgnoreCase))
				AddClips(model.GetComponent<Animation>(), fileBytes, options);
			if ((options == null || options.GenerateMeshRenderers) && model.GetComponent<MeshFilter>() == null)
			{
				model.AddComponent<MeshFilter>().sharedMesh = mesh;
				model.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
			}
			if (options != null && options.GenerateMeshColliders && mesh.triangles.Length > 0)
			{
				var collider = model.AddComponent<MeshCollider>();
				collider.sharedMesh = mesh;
				collider.convex = options.ConvexMeshColliders;
			}
			return model;
		}

		// A clip per named animation, as long as its latest keyframe (the largest time of its samplers' input accessors).
		static void AddClips(Animation animation, byte[] fileBytes, AssetLoaderOptions options)
		{
			using var gltf = JsonDocument.Parse(fileBytes);
			var root = gltf.RootElement;
			if (!root.TryGetProperty("animations", out var animations)) return;
			foreach (var animation1 in animations.EnumerateArray())
			{
				float length = 0f;
				foreach (var sampler in animation1.GetProperty("samplers").EnumerateArray())
					length = Math.Max(length, root.GetProperty("accessors")[sampler.GetProperty("input").GetInt32()].GetProperty("max")[0].GetSingle());
				string name = animation1.GetProperty("name").GetString();
				animation.AddClip(new AnimationClip { name = name, length = length, wrapMode = options != null ? options.AnimationWrapMode : WrapMode.Default }, name);
			}
		}

		// The "v x y z" vertices and "f a b c ..." faces (1-based, fanned into triangles) of a Wavefront .obj file.
		static Mesh ReadMesh(byte[] fileBytes, string filename)
		{
			var vertices = new List<Vector3>();
			var triangles = new List<int>();
			if (filename != null && filename.EndsWith(".obj", StringComparison.OrdinalIgnoreCase))
				foreach (string line in Encoding.UTF8.GetString(fileBytes).Split('\n'))
				{
					string[] parts = line.Trim().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
					if (parts.Length >= 4 && parts[0] == "v")
						vertices.Add(new Vector3(Number(parts[1]), Number(parts[2]), Number(parts[3])));
					else if (parts.Length >= 4 && parts[0] == "f")
						for (int i = 2; i + 1 < parts.Length; i++)
							triangles.AddRange(new[] { Index(parts[1]), Index(parts[i]), Index(parts[i + 1]) });
				}
			return new Mesh { vertices = vertices.ToArray(), triangles = triangles.ToArray() };
		}

		static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

		static int Index(string corner) => int.Parse(corner.Split('/')[0], CultureInfo.InvariantCulture) - 1;

		public void Dispose() { }
	}
}
