/*
 * Gives the food-remaining widget its background and icon textures, fetched once from UIManager
 * under the "Oct.UI.Food" key and then reused.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.Scripting;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using TMPro;

public class FoodRemainingUIAssets : UIAssets {
	public Texture background;
	public Texture icon;

	private static FoodRemainingUIAssets instance;

	public static FoodRemainingUIAssets Instance =>
		instance ?? (instance = Manager<UIManager>.Instance.GetAssets("Oct.UI.Food") as FoodRemainingUIAssets);

	public FoodRemainingUIAssets(OctDatGlobalInitializer initializer) : base(initializer) { }
}
