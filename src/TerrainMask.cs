/*
 * A data-defined mask and normal texture pair. Each non-default instance takes the next index from
 * a static counter and registers with TerrainManager.
 */
using System.Runtime.CompilerServices;
using UnityEngine;

public class TerrainMask : OctDatGlobal
{
	private static int nextIndex;

	public int index;

	public Texture mask;

	public Texture normals;

	public TerrainMask(OctDatGlobalInitializer initializer)
		: base(initializer)
	{
		if (!initializer.forDefaults)
		{
			index = nextIndex++;
			Manager<TerrainManager>.Instance.RegisterMask(this);
		}
	}
}
