using UnityEngine;

public class KingdomEmblem : OctDatGlobal
{
	public string name;
	public Texture texture;

	public KingdomEmblem(OctDatGlobalInitializer initializer) : base(initializer) 
	{ 
		// Instances built for defaults skip this, so only other instances get registered with
		// KingdomManager.
		if (!initializer.forDefaults) 
		{ 
			Manager<KingdomManager>.Instance.AddEmblem(this);
		}
	}
}
