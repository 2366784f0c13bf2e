/*
 * Lazily fetches and caches the outline UI textures from UIManager by key.
 */
using UnityEngine;
using Shapes;

public class OutlineUIAssets : UIAssets {
	public Texture add;
	public Texture remove;
	public Texture destroy;
	
	private static OutlineUIAssets instance;
	public static OutlineUIAssets Instance {
		get {
			if(instance == null){
				// The cast yields null for a wrong type, and a null result is fetched again on the
				// next access.
				instance = Manager<UIManager>.Instance.GetAssets("Oct.UI.Outline") as OutlineUIAssets;
			}
			return instance;
		}
	}
	
	public OutlineUIAssets(OctDatGlobalInitializer initializer) : base(initializer) {}
}
