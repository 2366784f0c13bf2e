/*
 * Exposes one public Texture field and forwards the initializer unchanged to the UIAssets base
 * constructor.
 */
using UnityEngine;

public class UICharacterIconAssets : UIAssets
{
    public Texture learning;

    public UICharacterIconAssets(OctDatGlobalInitializer initializer) : base(initializer)
    {
    }


}
