/*
 * Edits a constant vector range through x, y and z input boxes, each filled from the range's
 * current value on Start. A valid entry in any box updates that one component of the range and
 * refreshes the editor, and text that fails to parse is ignored.
 */
using System;
using System.Globalization;
using UnityEngine.UI;

public class UIEffectEmitterConstantVectorRangeEditorPopupWindowContents : UIEffectEmitterVectorRangeEditorPopupWindowContents
{
    private UIInputBoxBehavior xInput;
    private UIInputBoxBehavior yInput;
    private UIInputBoxBehavior zInput;

    private ConstantVectorRange constRange
    {
        // The as cast gives null when the range is another kind, so the handlers and Start rely on
        // it being a constant range.
        get { return range as ConstantVectorRange; }
    }

    void XUpdated(string value)
    {
        float valueNum;
        if(Single.TryParse(value, NumberStyles.Any, NumberFormatInfo.InvariantInfo, out valueNum))
        {
            constRange.value.x = valueNum;
            editor.Refresh();
        }
    }

    void YUpdated(string value)
    {
        float valueNum;
        if(Single.TryParse(value, NumberStyles.Any, NumberFormatInfo.InvariantInfo, out valueNum))
        {
            constRange.value.y = valueNum;
            editor.Refresh();
        }
    }

    void ZUpdated(string value)
    {
        float valueNum;
        if(Single.TryParse(value, NumberStyles.Any, NumberFormatInfo.InvariantInfo, out valueNum))
        {
            constRange.value.z = valueNum;
            editor.Refresh();
        }
    }

    protected override void Start()
    {
        base.Start();
        // Invariant formatting matches the invariant parse in the handlers, so 0.5 shows and reads
        // back as 0.5 in any locale.
        xInput = Manager<UIManager>.Instance.AddInputBox(AddLabeledRow("X"), constRange.value.x.ToString(CultureInfo.InvariantCulture)).AddValueChangedHandler(XUpdated);
        yInput = Manager<UIManager>.Instance.AddInputBox(AddLabeledRow("Y"), constRange.value.y.ToString(CultureInfo.InvariantCulture)).AddValueChangedHandler(YUpdated);
        zInput = Manager<UIManager>.Instance.AddInputBox(AddLabeledRow("Z"), constRange.value.z.ToString(CultureInfo.InvariantCulture)).AddValueChangedHandler(ZUpdated);
    }
}
