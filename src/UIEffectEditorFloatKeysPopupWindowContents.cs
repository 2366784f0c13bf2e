/*
 * Edits a list of float keys, each a time and one value, with the same three-slot layout and
 * refresh rules as the other key popups. Value edits write straight into the supplied list and
 * refresh the editor. Structural changes go through Refresh, which re-sorts by time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine.UI;

public class UIEffectEditorFloatKeysPopupWindowContents : UIEffectEditorKeysPopupWindowContents
{
    protected UIInputBoxBehavior[] valueInput = new UIInputBoxBehavior[3];

    public List<EffectEmitterKeyFloat> keys { get; private set; }
    public void SetKeys(List<EffectEmitterKeyFloat> keys) { this.keys = keys; }

    protected override void AddKey()
    {
        base.AddKey();
        keys.Add(new EffectEmitterKeyFloat());
        Refresh();
    }

    protected override void DeleteKey()
    {
        int index = UIElementBehavior.current.index;
        keys.RemoveAt(index);
        Refresh();
    }

    protected override void EditKeyTime(string time)
    {
        float t;
        if(Single.TryParse(time, NumberStyles.Any, NumberFormatInfo.InvariantInfo, out t))
        {
            int index = UIElementBehavior.current.index;
            EffectEmitterKeyFloat key = keys[index];
            key.time = t;
            keys[index] = key;

            editor.Refresh();
        }
    }

    void ValueUpdated(string value)
    {
        float v;
        if(Single.TryParse(value, NumberStyles.Any, NumberFormatInfo.InvariantInfo, out v))
        {
            int index = UIElementBehavior.current.index;
            EffectEmitterKeyFloat key = keys[index];
            key.value = v;
            keys[index] = key;

            editor.Refresh();
        }
    }

    protected override void PopulateKey(int disp)
    {
        base.PopulateKey(disp);

        // SetIndex(disp) holds the slot number only until the first DisplayKey call replaces it
        // with the key's list index.
        valueInput[disp] = (UIInputBoxBehavior)Manager<UIManager>.Instance.AddInputBox(AddLabeledRow("Value", keyLayout[disp]), "").AddValueChangedHandler(ValueUpdated).SetIndex(disp);
    }

    protected override void DisplayKey(int disp, int entry)
    {
        base.DisplayKey(disp, entry);

        keyTimeInput[disp].SetText(keys[entry].time.ToString(NumberFormatInfo.InvariantInfo)).SetIndex(entry);
        // InvariantInfo formats the value so that it round-trips through the invariant parse in
        // ValueUpdated.
        valueInput[disp].SetText(keys[entry].value.ToString(NumberFormatInfo.InvariantInfo)).SetIndex(entry);
        keyDeleteButton[disp].SetIndex(entry);
    }

    public override void Refresh()
    {
        base.Refresh();

        keys.Sort(delegate(EffectEmitterKeyFloat a, EffectEmitterKeyFloat b)
        {
            return a.time.CompareTo(b.time);
        });

        // The count lets the scroll list fill up to three rows and blank the rest through
        // DisplayBlankKey.
        keysList.Refresh(keys.Count);
    }
}
