/*
 * Toggles vertical sync. Turning it on also sets the global max framerate choice to "Unlimited".
 */
using UnityEngine;

public class VSyncToggleSettingDefinition : ToggleSettingDefinition
{
    public VSyncToggleSettingDefinition(OctDatGlobalInitializer initializer) : base(initializer)
    {
    }

    public override void SetValue(object value)
    {
        base.SetValue(value);
        // Only switching vsync on touches the framerate setting. Switching it off leaves that
        // setting as it is.
        if ((bool)GetValue())
        {
            SettingsManager.Instance.SetGlobalStringValue("Oct.Settings.Global.Graphics.MaxFramerate", "Unlimited");
        }
    }

    public override void Apply()
    {
        base.Apply();
        // true means one vsync per frame, and false turns vsync off.
        QualitySettings.vSyncCount = (bool)GetValue() ? 1 : 0;
    }
}
