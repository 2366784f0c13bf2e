/*
 * Groups a Shader, an inlay and the Material instance built for that combination.
 */
using UnityEngine;

public struct InstancedItemSubstanceMaterialInstance
{
	public Shader shader;

	public InstancedItemBitInlay inlay;

	public Material instance;
}
