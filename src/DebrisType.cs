/*
 * Data-defined debris kind with prefab, offset and tint; each non-default instance registers with
 * DebrisManager.
 */
using UnityEngine;

public class DebrisType : OctDatGlobal
{
    public string name;

    public GameObject prefab;

    public float offset;

    public Color color = Color.clear;

    public DebrisType(OctDatGlobalInitializer initializer) : base(initializer)
    {
        if (!initializer.forDefaults)
        {
            Manager<DebrisManager>.Instance.AddType(this);
        }
    }
}
