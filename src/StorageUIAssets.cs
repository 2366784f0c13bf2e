/*
 * Lazily looked-up set of storage UI assets holding copy and paste textures.
 */
using UnityEngine;

public class StorageUIAssets : UIAssets
{
	public static StorageUIAssets Instance
	{
		get
		{
			if (StorageUIAssets.instance == null)
			{
				// The as-cast yields null if the asset is missing or of another type, and the
				// lookup then repeats on the next access.
				StorageUIAssets.instance = (Manager<UIManager>.Instance.GetAssets("Oct.UI.Storage") as StorageUIAssets);
			}
			return StorageUIAssets.instance;
		}
	}

	public StorageUIAssets(OctDatGlobalInitializer initializer) : base(initializer)
	{
	}

	public Texture copy;

	public Texture paste;

	private static StorageUIAssets instance;
}
