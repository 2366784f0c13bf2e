/*
 * Describes one kind of zone; a non-default instance registers itself with ZoneManager when
 * constructed. InstanceBehavior attaches the type's behaviour component and lifts it by the type's
 * index.
 */
using UnityEngine;

public class ZoneType : OctDatGlobal {
    public string name;
    public System.Type zoneClass;
    public System.Type zoneBehaviorClass;
    public bool followRamps;
    public bool expandHome;
    public Color color = Color.clear;

    public OutlineMeshSet meshSet;

    public bool defaultVisibility;

    public ZoneType(OctDatGlobalInitializer initializer) : base(initializer) {
        if(!initializer.forDefaults) {
            Manager<ZoneManager>.Instance.AddType(this);
        }
    }

    public ZoneBehavior InstanceBehavior(GameObject go) {
        // Each index adds 0.001 above a base of 0.026; for example, index 2 gives y 0.028 and an
        // unregistered type, at index -1, gives 0.025.
        go.transform.position = Vector3.up * (0.026f + Manager<ZoneManager>.Instance.TypeIndex(this) * 0.001f);

        ZoneBehavior beh = go.AddComponent(zoneBehaviorClass) as ZoneBehavior;
        beh.SetEdge(0.25f);
        return beh;
    }

    public virtual bool Compatible(TilePos tile) {
        return true;
    }
}
