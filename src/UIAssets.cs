/*
 * Base for UI asset sets; registers non-default instances with UIManager.
 */
using UnityEngine;

public class UIAssets : OctDatGlobal
{
	public UIAssets(OctDatGlobalInitializer initializer) : base(initializer)
	{
		if (!initializer.forDefaults)
			Manager<UIManager>.Instance.AddAssets(this);
	}
}
