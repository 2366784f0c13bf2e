/*
 * Data for fuel burners: lighting flag, flame child name, fuel item type (null means no fuel is
 * needed), burn rate and the toggled material names.
 */
using System.Collections.Generic;
using UnityEngine;

public class FuelBurnerPropFacetType: FacetType
{
    public bool forLighting = false;
    public string flameTransform;
    public StackedItemType fuelType;
    public float fuelPerHour = 25;

    public List<string> fuelMaterials = new List<string>();
    public List<string> flameMaterials = new List<string>();

    public FuelBurnerPropFacetType(OctDatGlobalInitializer initializer) : base(initializer)
    {
    }
}
