/*
 * Facet type definition that adds a decay rate to the base FacetType.
 */
using UnityEngine;

public class InventoryFacetType : FacetType
{
	public float decayRate;
	
	public InventoryFacetType(OctDatGlobalInitializer initializer) : base(initializer)
	{
	}
}
