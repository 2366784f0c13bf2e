/*
 * Holds the portrait UI sprites and textures. The static Instance property looks up the asset set
 * registered under "Oct.UI.Portraits" on its first read and caches it for later reads.
 */
using UnityEngine;

public class PortraitUIAssets : UIAssets
{
	public Sprite background;
	public Texture levelUpBackground;
	public Sprite levelUp;
	public Sprite control;
	public Sprite mage;
	public Texture actionBadge;
	public Texture esteemIcon;
	public Texture healthIcon;
	public Sprite statBarBackground;
	public Sprite statBar;
	public Texture statCircle;
    public Texture starvingStatus;
	public Texture bleedingStatus;
	public Texture restrainedStatus;

    private static PortraitUIAssets instance;
	public static PortraitUIAssets Instance
	{
		get
		{
			// If the lookup returns null or an asset set of another type, the `as` cast leaves
			// instance null, and the next read of Instance repeats the lookup.
			if (instance == null)
			{
				instance = Manager<UIManager>.Instance.GetAssets("Oct.UI.Portraits") as PortraitUIAssets;
			}
			return instance;
		}
	}

    public PortraitUIAssets(OctDatGlobalInitializer initializer) : base(initializer)
	{
        
    }
}
