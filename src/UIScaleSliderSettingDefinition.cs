/*
 * Applies the slider value as the UI scaler's scale factor when a scaler exists.
 */
using UnityEngine;

public class UIScaleSliderSettingDefinition : SliderSettingDefinition
{
    public UIScaleSliderSettingDefinition(OctDatGlobalInitializer initializer) : base(initializer)
    {
    }

    public override void Apply()
    {
        // Without a scaler the setting is left unapplied.
        if (UIManager.Instance.scaler != null)
        {
            UIManager.Instance.scaler.scaleFactor = (float)GetValue();
        }
    }
}
