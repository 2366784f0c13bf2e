/*
 * Holds the sprites for list tabs and list windows, fetched once from the UI manager by asset name
 * and then cached statically.
 */
using UnityEngine;

public class ListUIAssets : UIAssets {

	public Sprite tabBackground;
	public Sprite listBackground;

	static ListUIAssets instance;
	public static ListUIAssets Instance { get {
		if (instance == null) {
			instance = Manager<UIManager>.Instance.GetAssets("Oct.UI.Lists") as ListUIAssets;
		}
		return instance;
	} }

	public ListUIAssets(OctDatGlobalInitializer initializer) : base(initializer) {
	}
}
