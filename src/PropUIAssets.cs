/*
 * Fetches the UI assets registered under "Oct.UI.Props" from UIManager on first access and caches
 * them. If the lookup yields null or another type, Instance returns null and the lookup is tried
 * again on the next access.
 */
using UnityEngine;

public class PropUIAssets : UIAssets
{
    // Aseets.
    public Texture buildIcon;
    public Texture mineIcon;
    public Texture stockpileIcon;

    // Colors.
    public Color playerBlueprint;
    public Color neutralBlueprint;
    public Color enemyBlueprint;

    // Other.
    public Texture rotateArrows;

    // Folder access.
    static PropUIAssets instance;
    public static PropUIAssets Instance
    {
        get
        {
            if ( instance == null )
            {
                instance = (Manager<UIManager>.Instance.GetAssets( "Oct.UI.Props" ) as PropUIAssets);
            }
            return instance;
        }
    }

    public PropUIAssets(OctDatGlobalInitializer initializer)
        : base(initializer)
    {

    }
}
