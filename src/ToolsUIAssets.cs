/*
 * Holds the tool UI sprites and pointer texture, loaded lazily from UIManager by name.
 */
using UnityEngine;

public class ToolsUIAssets : UIAssets
{
    private static ToolsUIAssets instance;
    public static ToolsUIAssets Instance { 
        get
        {
            // The instance is cached once found; a failed lookup, or a result of another type,
            // leaves it null so the next access retries.
            if (instance == null)
            {
                instance = Manager<UIManager>.Instance.GetAssets("Oct.UI.Tools") as ToolsUIAssets;
            }
            return instance;
        }
    }
    
    public Sprite window;
    public Sprite back;
    public Sprite tab;
    public Sprite tabSelected;
    public Texture pointer;

    public ToolsUIAssets(OctDatGlobalInitializer initializer)
        : base(initializer)
    {
    }
}
