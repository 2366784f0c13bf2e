/*
 * Groups the icons and sprites used by the ruler-choice UI and exposes one shared instance.
 */
using UnityEngine;
using UnityEngine.UI;

public class ChooseRulerUIAssets : UIAssets
{
    public Texture loveIcon;
    public Texture hateIcon;

    public Sprite skillLevel;
    public Sprite skillBackground;
    public Texture skillDivider;

    static ChooseRulerUIAssets instance;
    public static ChooseRulerUIAssets Instance
    {
        get
        {
            if (instance == null)
            {
                // A failed lookup or a wrong asset type leaves null, so the next access tries
                // again.
                instance = Manager<UIManager>.Instance.GetAssets("Oct.UI.ChooseRuler") as ChooseRulerUIAssets;
            }
            return instance;
        }
    }

    public ChooseRulerUIAssets(OctDatGlobalInitializer initializer) : base(initializer) { }
}
