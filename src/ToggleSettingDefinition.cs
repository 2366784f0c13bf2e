/*
 * Defines an on/off setting. Its UI is a clickable label that flips the stored value.
 */
using UnityEngine;

public class ToggleSettingDefinition : SettingDefinition
{
    public bool defaultValue;

    public ToggleSettingDefinition(OctDatGlobalInitializer initializer) : base(initializer)
    {
    }

    protected virtual void Toggle()
    {
        // A missing value or one that is not a bool is treated as off, so the first toggle sets it
        // to true.
        if (GetValue() is bool value)
        {
            SetValue(!value);
        }
        else
        {
            SetValue(true);
        }
    }

    public override void CreateUI(UILayoutBehavior parent)
    {
        // The label text reflects the value at the moment the UI was built.
        UIManager.Instance.AddClickableLabel(parent, GetValue() is bool enabled && enabled ? "On" : "Off", Toggle)
            .SizeWidthToContent();
    }

    public override object DefaultValue()
    {
        return defaultValue;
    }
}
