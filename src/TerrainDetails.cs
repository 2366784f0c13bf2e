/*
 * A data-defined detail texture. Each non-default instance takes the next index from a static
 * counter and registers with TerrainManager, so indices follow creation order.
 */
using System.Runtime.CompilerServices;
using UnityEngine;

public class TerrainDetails : OctDatGlobal
{
	private static int nextIndex;

	public int index;

	public Texture details;

	public TerrainDetails(OctDatGlobalInitializer initializer)
		: base(initializer)
	{
		if (!initializer.forDefaults)
		{
			index = nextIndex++;
			Manager<TerrainManager>.Instance.RegisterDetails(this);
		}
	}
}
