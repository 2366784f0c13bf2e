/*
 * Maps one variant name string to the list of material name strings it uses.
 */
using System.Collections.Generic;

public struct InstancedItemBitMaterialVariant
{
	public string variant;

	public List<string> materials;
}
