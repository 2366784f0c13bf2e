/*
 * Holds the player, neutral and enemy health-bar colors, in normal and large variants, with
 * default values.
 */
using SimpleJSON;
using UnityEngine;

public class UIHealthBarAssets : UIAssets {
	public Color playerColor = Color.green;
	public Color neutralColor = Color.blue;
	public Color enemyColor = Color.red;

	public Color largePlayerColor = Color.green;
	public Color largeNeutralColor = Color.blue;
	public Color largeEnemyColor = Color.red;

	public UIHealthBarAssets(OctDatGlobalInitializer initializer) : base(initializer) {
	}
}
