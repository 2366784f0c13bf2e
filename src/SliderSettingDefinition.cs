/*
 * Defines a numeric setting that snaps to a step and stays within [min, max]. It builds a slider
 * and a text label for it. Dragging the slider updates the value and the label as it goes, and
 * plays a click each time the displayed text changes. Releasing the slider commits the value
 * through the done-changing handler.
 */
using UnityEngine;

public class SliderSettingDefinition : SettingDefinition
{
    public float min;
    public float max;
    public float step = 0.1f;
    public string minText;
    public string maxText;
    public string unit;
    public float defaultValue;

    public SliderSettingDefinition(OctDatGlobalInitializer initializer) : base(initializer)
    {
    }

    public override object DefaultValue()
    {
        return defaultValue;
    }

    public override void SetValue(object value)
    {
        if (value is float valueFloat)
        {
            // Only float values are snapped and clamped. Values of other types reach the base
            // SetValue unchanged.
            value = Mathf.Clamp(RoundValue(valueFloat), min, max);
        }
        base.SetValue(value);
    }

    private void SetFloatValue(float value)
    {
        SetValue(Mathf.Clamp(RoundValue(value), min, max));
    }

    private float RoundValue(float value)
    {
        // Snaps to the nearest multiple of step. Example: with step 0.1, the value 0.37 becomes
        // 3.7, which rounds to 4, which gives 0.4.
        return Mathf.Round(value * (1f / step)) * step;
    }

    private string ToText(float value)
    {
        // The end texts replace the number at the limits. Example: with min 0 and minText "Off", a
        // value of 0 shows "Off".
        if (minText != null && value <= min) return minText;
        if (maxText != null && value >= max) return maxText;
        return value.ToString() + unit;
    }

    public override void CreateUI(UILayoutBehavior parent)
    {
        var row = UIManager.Instance.AddHorizontalGroup(parent)
            .SetSpacing(5f);
        var slider = (UISliderBehavior)UIManager.Instance.AddSlider(row)
            .SetMinValue(min).SetMaxValue(max).SetValue((float)GetValue())
            .AddDoneChangingHandler(SetFloatValue)
            .SetWidth(100f);
        var label = (UILabelBehavior)UIManager.Instance.AddLabel(row, ToText((float)GetValue()))
            .SetWidth(45f);
        slider.AddValueChangedHandler((float value) =>
        {
            var valueRounded = RoundValue(value);
            // RefreshOnChange is switched off only around the commit that happens during the drag,
            // and is restored right after it.
            RefreshOnChange = false;
            SetFloatValue(valueRounded);
            RefreshOnChange = true;
            var text = ToText(valueRounded);
            // The click sounds only when the snapped value moves to a different label. Small drags
            // inside one step stay silent. The pitch varies randomly between 0.95 and 1.05.
            if (text != label.GetText())
            {
                UIManager.Instance.PlayAudio(AudioManager.Instance.global.GetHandle("Click"), 1f, OctoberMath.DistributedRandom(0.95f, 1.05f, 2f));
                label.SetText(text);
            }
        });
    }
}
