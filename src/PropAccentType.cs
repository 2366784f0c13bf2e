/*
 * Holds an accent prefab and a setup flag; instances not built for defaults register with
 * PropManager on construction.
 */
using UnityEngine;

public class PropAccentType : OctDatGlobal
{
    public bool setup;

    public PropAccentBehavior prefab;

    public PropAccentType(OctDatGlobalInitializer initializer) : base(initializer)
    {
        if (!initializer.forDefaults)
        {
            Manager<PropManager>.Instance.AddPropAccentType(this);
        }
    }
}
