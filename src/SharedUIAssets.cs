/*
 * Editor-creatable UI asset set holding the shared colors, window, button, container, scroll, fade
 * and spacer sprites and a highlight texture. Construction goes through UIAssets, which registers
 * the set with UIManager unless the initializer is for defaults.
 */
using UnityEngine;

[CreateAssetMenu(menuName = "ScriptableObject/UI/SharedUIAssets")]
public class SharedUIAssets : UIAssets
{
	[SerializeField]
    public Color defaultColor, accentColor, highlightColor;
    [SerializeField]
    public Sprite window, windowNoBorder;
    [SerializeField]
    public Sprite button, thickButton, buttonBorder, buttonBackground, solidButton, colorButton;
	[SerializeField]
    public Sprite container, containerDisabled;
    [SerializeField]
    public Sprite scroll;
	[SerializeField]
	public Texture highlight;
    [SerializeField]
    public Sprite fadeWindow;
    [SerializeField]
    public Sprite spacer;

	public SharedUIAssets(OctDatGlobalInitializer initializer) : base(initializer) {

	}
}
