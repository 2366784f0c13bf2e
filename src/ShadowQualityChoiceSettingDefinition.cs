/*
 * Maps the chosen shadow quality to Unity's global quality settings whenever the setting is
 * applied. The recognised choices are "High" and "Low". Any other value turns shadows off.
 */
using UnityEngine;

public class ShadowQualityChoiceSettingDefinition : ChoiceSettingDefinition
{
    public ShadowQualityChoiceSettingDefinition(OctDatGlobalInitializer initializer) : base(initializer)
    {
    }

    public override void Apply()
    {
        // The base Apply runs first, before the quality settings are written.
        base.Apply();
        switch ((string)GetValue())
        {
            case "High":
                // "High" uses two cascades, with the split at a quarter of the shadow distance of
                // 150.
                QualitySettings.shadowCascades = 2;
                QualitySettings.shadowDistance = 150f;
                QualitySettings.shadowCascade2Split = 0.25f;
                QualitySettings.shadowResolution = ShadowResolution.VeryHigh;
                QualitySettings.shadows = ShadowQuality.All;
                break;
            case "Low":
                // "Low" uses one cascade, so no split is set.
                QualitySettings.shadowCascades = 1;
                QualitySettings.shadowDistance = 50f;
                QualitySettings.shadowResolution = ShadowResolution.Medium;
                QualitySettings.shadows = ShadowQuality.All;
                break;
            // Any other string turns shadows off, including a null or unrecognised value.
            default:
                QualitySettings.shadows = ShadowQuality.Disable;
                break;
        }
    }
}
