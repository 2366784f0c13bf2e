/*
 * Instanced item type adding a melee flag and a stacked ammunition type, both privately set.
 */
using UnityEngine;

public class WeaponItemType : InstancedItemType
{
    public bool isMelee { get; private set; }
    public StackedItemType ammoType { get; private set; }

    public WeaponItemType(OctDatGlobalInitializer initializer) : base(initializer)
    {

    }
}
