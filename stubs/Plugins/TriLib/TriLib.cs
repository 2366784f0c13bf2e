// Stand-in for the TriLib model loader plug-in (TriLib): loading a model gives a blank GameObject (missing art is a blank placeholder) with an empty mesh;
// a glTF file's animations load as legacy clips (name and length) into its Animation component.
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
		/// component that legacy animations load into (a glTF file's animations, each a clip as long as its latest key, in the
		/// options' wrap mode; other files bring none) and, unless the options turn renderers off, a MeshFilter with an empty
		/// mesh and a MeshRenderer with a blank material.</summary>
		public GameObject LoadFromMemory(byte[] fileBytes, string filename, AssetLoaderOptions options = null, GameObject wrapperGameObject = null)
		{
			GameObject model = wrapperGameObject != null ? wrapperGameObject : new GameObject();
			Animation animation = model.GetComponent<Animation>();
			if (animation == null) animation = model.AddComponent<Animation>();
			if (filename.EndsWith(".gltf", StringComparison.OrdinalIgnoreCase))
				LoadAnimations(JsonDocument.Parse(fileBytes).RootElement, animation, options != null ? options.AnimationWrapMode : WrapMode.Default);
			if ((options == null || options.GenerateMeshRenderers) && model.GetComponent<MeshFilter>() == null)
			{
				model.AddComponent<MeshFilter>().sharedMesh = new Mesh();
				model.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
			}
			return model;
		}

		/// <summary>Adds a clip per glTF animation, named as the animation; its length is the largest key time of its samplers'
		/// input accessors (their "max").</summary>
		static void LoadAnimations(JsonElement gltf, Animation animation, WrapMode wrapMode)
		{
			if (!gltf.TryGetProperty("animations", out JsonElement animations))
				return;
			JsonElement accessors = gltf.GetProperty("accessors");
			foreach (JsonElement anim in animations.EnumerateArray())
			{
				float length = 0f;
				foreach (JsonElement sampler in anim.GetProperty("samplers").EnumerateArray())
					length = Math.Max(length, accessors[sampler.GetProperty("input").GetInt32()].GetProperty("max")[0].GetSingle());
				animation.AddClip(new AnimationClip { length = length, wrapMode = wrapMode }, anim.GetProperty("name").GetString());
			}
		}

		public void Dispose() { }
	}
}
