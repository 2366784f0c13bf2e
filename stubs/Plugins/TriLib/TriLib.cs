// Stand-in for the TriLib model loader plug-in (TriLib): loading a model gives a blank GameObject (missing art is a blank placeholder).
using System;
using UnityEngine;

namespace TriLib
{
	public class AssetLoaderOptions : ScriptableObject
	{
		public WrapMode AnimationWrapMode;
		public bool GenerateMeshColliders;
		public bool ConvexMeshColliders;
		public bool GenerateMeshRenderers;
		public bool AppendToExisting;
		public bool AppendFixRotations;
		public bool DontLoadMaterials;
		public Vector3 RotationAngles;

		public static AssetLoaderOptions CreateInstance() => CreateInstance<AssetLoaderOptions>();
	}

	public class AssetLoader : IDisposable
	{
		/// <summary>Returns the wrapper object when one is given (nothing is added to it), else a new blank GameObject.</summary>
		public GameObject LoadFromMemory(byte[] fileBytes, string filename, AssetLoaderOptions options = null, GameObject wrapperGameObject = null)
		{
			return wrapperGameObject != null ? wrapperGameObject : new GameObject();
		}

		public void Dispose() { }
	}
}
