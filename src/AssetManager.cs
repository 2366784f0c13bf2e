/*
 * Loads model files through TriLib and image files into textures. Each load is cached by path plus
 * its settings, so a repeated request reuses the first load. Cached prefab originals sit under one
 * parent object, and callers get fresh instances of them. AppendPrefab and AppendPhysics load a
 * file onto an existing object instead. Load failures are logged rather than thrown, which leaves
 * a null prefab or a fallback texture.
 */
using System;
using System.Collections.Generic;
using System.IO;
using TriLib;
using UnityEngine;
using UnityEngine.Rendering;

public class AssetManager : Manager<AssetManager>
{
	public Texture needIncreaseSmallTexture;
	public Texture needIncreaseMediumTexture;
	public Texture needIncreaseLargeTexture;
	public Texture ignoredTexture;
	public Texture durabilityIconTexture;
	public Texture arrowTexture;

	/// <summary>
	/// Shared parent for the cached prefab originals, created on the first successful load and
	/// placed under PrefabsParent.
	/// </summary>
	static GameObject cache;

	struct CachedPrefab : IOctSaveIgnore
	{
		public string path;
		public bool physics;
		public GameObject prefab;

		/// <summary>
		/// Loading happens in the constructor, and physics turns on convex mesh collider
		/// generation. The path is set before the load is tried, so a failed entry still counts as
		/// found in LoadPrefab and the file is not read again.
		/// </summary>
		public CachedPrefab(string path, bool physics = true)
		{
			this.path = path;
			this.physics = physics;
			prefab = null;
			var options = AssetLoaderOptions.CreateInstance();
			options.AnimationWrapMode = UnityEngine.WrapMode.ClampForever;
			options.GenerateMeshColliders = physics;
			options.ConvexMeshColliders = physics;
			options.RotationAngles = Vector3.zero;

			try
			{
				using (var assetLoader = new AssetLoader())
				{
					var bytes = File.ReadAllBytes(path);
					prefab = assetLoader.LoadFromMemory(bytes, path, options);
					prefab.name = path;
					if (cache == null)
					{
						cache = new GameObject();
						cache.transform.parent = ManagerBehavior.Instance.PrefabsParent.transform;
					}
					prefab.transform.parent = cache.transform;
				}
			}
			catch (Exception e)
			{
				Debug.LogException(e);
			}
		}
	}

	[OctSaveIgnoreField]
	List<CachedPrefab> prefabCache = new List<CachedPrefab>();

	public GameObject LoadPrefab(string path, bool physics = true)
	{
		// A default struct has a null path, which marks that no cached entry matched.
		CachedPrefab entry = new CachedPrefab();
		foreach (var cached in prefabCache)
		{
			if (cached.path == path && cached.physics == physics)
			{
				entry = cached;
				break;
			}
		}
		if (entry.path == null)
		{
			entry = new CachedPrefab(path, physics);
			prefabCache.Add(entry);
		}

		// Each call returns a new instance under PrefabsParent; the result is null when the cached
		// load failed.
		if (entry.prefab != null)
		{
			var instance = UnityEngine.Object.Instantiate(entry.prefab);
			instance.transform.parent = ManagerBehavior.Instance.PrefabsParent.transform;
			return instance;
		}
		return null;
	}

	public void AppendPrefab(GameObject go, string path)
	{
		var options = AssetLoaderOptions.CreateInstance();
		// AppendToExisting loads the file's contents into go instead of a new object, without
		// building colliders.
		options.AppendToExisting = true;
		options.AnimationWrapMode = UnityEngine.WrapMode.ClampForever;
		options.GenerateMeshColliders = false;
		options.ConvexMeshColliders = false;

		try
		{
			using (var assetLoader = new AssetLoader())
			{
				var bytes = File.ReadAllBytes(path);
				assetLoader.LoadFromMemory(bytes, path, options, go);
			}
		}
		catch (Exception e)
		{
			Debug.LogException(e);
		}
	}

	public void AppendPhysics(GameObject go, string path)
	{
		var options = AssetLoaderOptions.CreateInstance();
		options.AppendToExisting = true;
		// Loads physics only: no materials or renderers, just convex colliders added to go.
		options.AppendFixRotations = true;
		options.DontLoadMaterials = true;
		options.GenerateMeshRenderers = false;
		options.GenerateMeshColliders = true;
		options.ConvexMeshColliders = true;
		options.RotationAngles = Vector3.zero;

		try
		{
			using (var assetLoader = new AssetLoader())
			{
				var bytes = File.ReadAllBytes(path);
				assetLoader.LoadFromMemory(bytes, path, options, go);
			}
		}
		catch (Exception e)
		{
			Debug.LogException(e);
		}
	}

	struct CachedTexture : IOctSaveIgnore
	{
		public Texture texture;
		public string path;
		public FilterMode filter;
		public TextureWrapMode wrap;
		public bool mips, linear, normals;
		public int aniso;

		public CachedTexture(string path, FilterMode filter = FilterMode.Point, TextureWrapMode wrap = TextureWrapMode.Repeat, bool mips = false, bool linear = false, bool normals = false, int aniso = 1)
		{
			this.path = path;
			this.filter = filter;
			this.wrap = wrap;
			this.mips = mips;
			// Normal maps are always stored as linear, so the stored linear flag is normals |
			// linear.
			this.linear = normals | linear;
			this.normals = normals;
			this.aniso = aniso;

			try
			{
				// The 2x2 size is a placeholder; LoadImage resizes the texture to the image file's
				// size.
				Texture2D loaded = new Texture2D(2, 2, TextureFormat.ARGB32, false, normals | linear);
				byte[] bytes = System.IO.File.ReadAllBytes(path);
				loaded.LoadImage(bytes);
				var pixels = loaded.GetPixels32();
				GameObject.Destroy(loaded);
				for (int i = 0; i < pixels.Length; i++)
				{
					// Fully transparent pixels are made black. For normal maps, red moves into
					// alpha, red becomes 255 and blue 0, so (120, 200, 255, 255) becomes (255,
					// 200, 0, 120).
					if (pixels[i].a == 0)
					{
						pixels[i].r = 0;
						pixels[i].g = 0;
						pixels[i].b = 0;
					}
					else if (normals)
					{
						pixels[i].a = pixels[i].r;
						pixels[i].r = 255;
						pixels[i].b = 0;
					}
				}

				// A second texture is built from the edited pixels so mipmaps, filter, wrap and
				// aniso can be set, using the size LoadImage gave the first texture.
				loaded = new Texture2D(loaded.width, loaded.height, TextureFormat.ARGB32, mips, normals | linear);
				loaded.filterMode = filter;
				loaded.wrapMode = wrap;
				loaded.anisoLevel = aniso;
				loaded.SetPixels32(pixels);
				loaded.Apply();

				this.texture = loaded;
			}
			catch (Exception e)
			{
				Debug.LogException(e);
				// On failure, the texture of the remove-UI sprite is cached in place of the image.
				this.texture = ManagerBehavior.Instance.removeUISprite.texture;
			}
		}
	}

	[OctSaveIgnoreField]
	List<CachedTexture> textureCache = new List<CachedTexture>();

	public Texture LoadTexture(string path, FilterMode filter = FilterMode.Point, TextureWrapMode wrap = TextureWrapMode.Repeat, bool mips = false, bool linear = false, bool normals = false, int aniso = 1)
	{
		foreach (var cached in textureCache)
		{
			// The cache key compares linear as normals | linear, the same way the constructor
			// stored it.
			if (cached.path == path && cached.filter == filter && cached.wrap == wrap && cached.linear == (normals | linear) && cached.mips == mips && cached.normals == normals && cached.aniso == aniso)
				return cached.texture;
		}

		CachedTexture entry = new CachedTexture(path, filter, wrap, mips, linear, normals, aniso);
		textureCache.Add(entry);
		return entry.texture;
	}
}
