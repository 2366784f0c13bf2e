/*
 * Enables or disables the edge and cloud behaviours together, according to the toggle.
 */
using UnityEngine;

public class VolumetricCloudsToggleSettingDefinition : ToggleSettingDefinition
{
    public VolumetricCloudsToggleSettingDefinition(OctDatGlobalInitializer initializer) : base(initializer)
    {
    }

    public override void Apply()
    {
        base.Apply();
        ManagerBehavior.Instance.edge.enabled = (bool)GetValue();
        ManagerBehavior.Instance.clouds.enabled = (bool)GetValue();
    }
}
