/*
 * Save-data struct with version 38 pairing a secondary substance with its Color.
 */
using UnityEngine;

[OctSaveData("ItemBitInstance_SecondarySubstance", Version = "38")]
public struct InstancedItemBitInstanceSecondarySubstance
{
	public InstancedItemSubstance substance;

	public Color color;
}
