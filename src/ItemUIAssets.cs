/*
 * Item UI textures, loaded as a UIAssets set and reached through a lazily cached static Instance.
 */
using UnityEngine;

public class ItemUIAssets : UIAssets
{
    public Texture insufficientIcon;
    public Texture errorIcon;

    private static ItemUIAssets instance;
    public static ItemUIAssets Instance
    {
        get
        {
            // A failed lookup or an asset set of the wrong type leaves instance null, so the next
            // access asks UIManager again.
            if (instance == null)
            {
                instance = Manager<UIManager>.Instance.GetAssets("Oct.UI.Item") as ItemUIAssets;
            }
            return instance;
        }
    }

    public ItemUIAssets(OctDatGlobalInitializer initializer) : base(initializer) { }
}
