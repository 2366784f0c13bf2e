// Stand-in for the TriLib model loader plug-in (TriLib): loading a model gives a blank GameObject (missing art is a blank placeholder) with an empty mesh.
using System;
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
		/// component that legacy animations load into (with no clips: the model is blank) and, unless the options turn
		/// renderers off, a MeshFilter with an empty mesh and a MeshRenderer with a blank material.</summary>
		public GameObject LoadFromMemory(byte[] fileBytes, string filename, AssetLoaderOptions options = null, GameObject wrapperGameObject = null)
		{
			GameObject model = wrapperGameObject != null ? wrapperGameObject : new GameObject();
			if (model.GetComponent<Animation>() == null) model.AddComponent<Animation>();
			if ((options == null || options.GenerateMeshRenderers) && model.GetComponent<MeshFilter>() == null)
			{
				model.AddComponent<MeshFilter>().sharedMesh = new Mesh();
				model.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
			}
			return model;
		}

		public void Dispose() { }
	}
}
