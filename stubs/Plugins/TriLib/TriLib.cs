// Stand-in for the TriLib model loader plug-in (TriLib): loading a model gives a blank GameObject (missing art is a blank placeholder) with an empty mesh; a glTF file's named animations become its clips.
using System;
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
		/// component that legacy animations load into (a clip for each named animation of a glTF file, nothing is posed;
		/// other models are blank) and, unless the options turn renderers off, a MeshFilter with an empty mesh and a
		/// MeshRenderer with a blank material.</summary>
		public GameObject LoadFromMemory(byte[] fileBytes, string filename, AssetLoaderOptions options = null, GameObject wrapperGameObject = null)
		{
			GameObject model = wrapperGameObject != null ? wrapperGameObject : new GameObject();
			if (model.GetComponent<Animation>() == null) model.AddComponent<Animation>();
			if (filename.EndsWith(".gltf", StringComparison.OrdinalIgnoreCase))
				AddClips(model.GetComponent<Animation>(), fileBytes, options);
			if ((options == null || options.GenerateMeshRenderers) && model.GetComponent<MeshFilter>() == null)
			{
				model.AddComponent<MeshFilter>().sharedMesh = new Mesh();
				model.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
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

		public void Dispose() { }
	}
}
