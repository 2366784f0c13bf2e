/*
 * Inlay definition: its texture becomes the _MagicMask of materials built by
 * InstancedItemSubstance.GetMaterialInstance, with quality, chance and color data alongside.
 */
using System.Collections.Generic;
using UnityEngine;

public class InstancedItemBitInlay : OctDatGlobal
{
	public InstancedItemBitInlay(OctDatGlobalInitializer initializer) : base(initializer)
	{
	}
    public Texture inlay;
    public float minQuality;
	public float chanceFrom = 1f;
	public float chanceTo = 1f;
	public float maxQuality = float.MaxValue;
	public List<InstancedItemColor> colors;
}
