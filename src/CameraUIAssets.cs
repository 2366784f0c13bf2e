/*
 * Holds the aim reticle texture and lazily fetches a single shared instance from the UI manager.
 */
using UnityEngine;

public class CameraUIAssets : UIAssets
{
    public Texture aimReticle;


    static CameraUIAssets instance;
    public static CameraUIAssets Instance
    {
	get
	{
	    // The lookup repeats on later accesses while the result is null, including when the asset
	    // is not a CameraUIAssets.
	    if (instance == null)
	    {
		instance =
		    Manager<UIManager>.Instance.GetAssets("Oct.UI.Camera") as
		    CameraUIAssets;
	    }

	    return instance;
	}
    }

    public CameraUIAssets(OctDatGlobalInitializer initializer) :
	base(initializer)
    {

    }


}
