/*
 * Pairs a secondary substance with the list of material name strings it applies to.
 */
using System.Collections.Generic;

public struct InstancedItemBitSecondarySubstance
{
	public InstancedItemSubstance substance;

	public List<string> materials;
}
