/*
 * Workbench type plus the smoke effect that a lit, usable fire pit spawns; null means no smoke.
 */
using UnityEngine;

public class FirePitPropType : WorkbenchPropType
{
    #region Parsed From Dat
    public EffectType smokeEffect;
    #endregion

    public FirePitPropType(OctDatGlobalInitializer initializer) : base(initializer)
    {
    }
}
