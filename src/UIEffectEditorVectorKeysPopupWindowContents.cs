/*
 * Edits a list of vector keys, each a time and an x, y, z value, in the three-slot key layout of
 * its base class. Typing into any field parses it with the invariant culture, writes it into the
 * supplied list at the row's stamped index and refreshes the emitter editor. Adding or deleting a
 * key, or finishing a time edit, goes through Refresh. Refresh sorts by time and redraws the rows
 * so their indices follow the new order.
 */
using System.Collections.Generic;
using System.Globalization;
using System;
using TMPro;
using UnityEngine.UI;

public class UIEffectEditorVectorKeysPopupWindowContents : UIEffectEditorKeysPopupWindowContents
{
    /// <summary>
    /// Indexed by display slot; sized to match the base class's three slots.
    /// </summary>
    protected UIInputBoxBehavior[] xInput = new UIInputBoxBehavior[3];
    protected UIInputBoxBehavior[] yInput = new UIInputBoxBehavior[3];
    protected UIInputBoxBehavior[] zInput = new UIInputBoxBehavior[3];

    public List<EffectEmitterKeyVector> keys { get; private set; }
    public void SetKeys(List<EffectEmitterKeyVector> keys) { this.keys = keys; }

    protected override void AddKey()
    {
        base.AddKey();
        keys.Add(new EffectEmitterKeyVector());
        Refresh();
    }

    protected override void DeleteKey()
    {
        // The index comes from the delete button, which is restamped on every redraw, so it
        // matches the key's current sorted position.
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
            EffectEmitterKeyVector key = keys[index];
            key.time = t;
            keys[index] = key;

            // Only the editor is refreshed here, so the list keeps its order and indices while the
            // time is still being typed.
            editor.Refresh();
        }
    }

    void XUpdated(string value)
    {
        float v;
        if(Single.TryParse(value, NumberStyles.Any, NumberFormatInfo.InvariantInfo, out v))
        {
            int index = UIElementBehavior.current.index;
            EffectEmitterKeyVector key = keys[index];
            key.value.x = v;
            keys[index] = key;

            editor.Refresh();
        }
    }

    void YUpdated(string value)
    {
        float v;
        if(Single.TryParse(value, NumberStyles.Any, NumberFormatInfo.InvariantInfo, out v))
        {
            int index = UIElementBehavior.current.index;
            EffectEmitterKeyVector key = keys[index];
            key.value.y = v;
            keys[index] = key;

            editor.Refresh();
        }
    }

    void ZUpdated(string value)
    {
        float v;
        if(Single.TryParse(value, NumberStyles.Any, NumberFormatInfo.InvariantInfo, out v))
        {
            int index = UIElementBehavior.current.index;
            EffectEmitterKeyVector key = keys[index];
            key.value.z = v;
            keys[index] = key;

            editor.Refresh();
        }
    }

    protected override void PopulateKey(int disp)
    {
        base.PopulateKey(disp);

        // These rows go under the time row the base adds, and all slots share one handler per
        // axis.
        xInput[disp] = Manager<UIManager>.Instance.AddInputBox(AddLabeledRow("X", keyLayout[disp]), "").AddValueChangedHandler(XUpdated);
        yInput[disp] = Manager<UIManager>.Instance.AddInputBox(AddLabeledRow("Y", keyLayout[disp]), "").AddValueChangedHandler(YUpdated);
        zInput[disp] = Manager<UIManager>.Instance.AddInputBox(AddLabeledRow("Z", keyLayout[disp]), "").AddValueChangedHandler(ZUpdated);
    }

    protected override void DisplayKey(int disp, int entry)
    {
        base.DisplayKey(disp, entry);

        // Each SetIndex(entry) ties the input to the key it shows, and that is how the shared
        // handlers find the key to change.
        keyTimeInput[disp].SetText(keys[entry].time.ToString(CultureInfo.InvariantCulture)).SetIndex(entry);
        xInput[disp].SetText(keys[entry].value.x.ToString(CultureInfo.InvariantCulture)).SetIndex(entry);
        yInput[disp].SetText(keys[entry].value.y.ToString(CultureInfo.InvariantCulture)).SetIndex(entry);
        zInput[disp].SetText(keys[entry].value.z.ToString(CultureInfo.InvariantCulture)).SetIndex(entry);
        keyDeleteButton[disp].SetIndex(entry);
    }

    public override void Refresh()
    {
        base.Refresh();

        // Times 1, 0 and 0.5 become 0, 0.5 and 1, and the redraw below restamps each row with its
        // new index.
        keys.Sort(delegate(EffectEmitterKeyVector a, EffectEmitterKeyVector b)
        {
            return a.time.CompareTo(b.time);
        });

        keysList.Refresh(keys.Count);
    }
}
