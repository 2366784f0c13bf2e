/*
 * Edits a constant float range through one input box. The box is filled from the range on Start,
 * and each parsed entry writes straight into the range and refreshes the editor.
 */
using System;
using System.Globalization;
using UnityEngine.UI;

public class UIEffectEmitterConstantFloatRangeEditorPopupWindowContents : UIEffectEmitterFloatRangeEditorPopupWindowContents
{
    private UIInputBoxBehavior input;

    private ConstantFloatRange constRange
    {
        // The as cast gives null when the range is another kind.
        get { return range as ConstantFloatRange; }
    }

    void ValueUpdated(string value)
    {
        float valueNum;
        if(Single.TryParse(value, NumberStyles.Any, NumberFormatInfo.InvariantInfo, out valueNum))
        {
            constRange.value = valueNum;
            editor.Refresh();
        }
    }

    protected override void Start()
    {
        base.Start();
        // Invariant formatting matches the invariant parse in ValueUpdated.
        input = Manager<UIManager>.Instance.AddInputBox(AddLabeledRow("Value"), constRange.value.ToString(CultureInfo.InvariantCulture)).AddValueChangedHandler(ValueUpdated);
    }
}
