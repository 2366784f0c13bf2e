/*
 * Edits a list of colour keys, each a time plus red, green, blue and alpha values, in the
 * three-slot scroll layout it inherits from the keys popup base. SetKeys supplies the list, and
 * edits change that list in place. Typing into a field parses an invariant-culture float, writes
 * it into the key at the row's stamped index and refreshes the emitter editor. Adding, deleting or
 * finishing a time edit goes through Refresh, which sorts the keys by time and redraws the rows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using TMPro;
using UnityEngine.UI;

public class UIEffectEditorColorKeysPopupWindowContents : UIEffectEditorKeysPopupWindowContents
{
    /// <summary>
    /// Indexed by display slot; the size 3 matches DisplayedKeys in the base class.
    /// </summary>
    protected UIInputBoxBehavior[] redInput = new UIInputBoxBehavior[3];
    protected UIInputBoxBehavior[] greenInput = new UIInputBoxBehavior[3];
    protected UIInputBoxBehavior[] blueInput = new UIInputBoxBehavior[3];
    protected UIInputBoxBehavior[] alphaInput = new UIInputBoxBehavior[3];

    public List<EffectEmitterKeyColor> keys { get; private set; }
    public void SetKeys(List<EffectEmitterKeyColor> keys) { this.keys = keys; }

    protected override void AddKey()
    {
        base.AddKey();
        // The new key is appended with default values, and Refresh then moves it into time order.
        keys.Add(new EffectEmitterKeyColor());
        Refresh();
    }

    protected override void DeleteKey()
    {
        // DisplayKey stamped this index on the delete button, so it is the key's position in the
        // sorted list.
        int index = UIElementBehavior.current.index;
        keys.RemoveAt(index);
        Refresh();
    }

    protected override void EditKeyTime(string time)
    {
        float t;
        // Text that fails to parse, such as an empty box or a lone minus sign, is ignored and the
        // key keeps its old time.
        if(Single.TryParse(time, NumberStyles.Any, NumberFormatInfo.InvariantInfo, out t))
        {
            int index = UIElementBehavior.current.index;
            EffectEmitterKeyColor key = keys[index];
            key.time = t;
            keys[index] = key;

            // Only the editor is refreshed, not this popup, so the list is not re-sorted while the
            // time is typed and row indices stay stable until the end-edit handler runs.
            editor.Refresh();
        }
    }

    void AlphaUpdated(string value)
    {
        float v;
        if(Single.TryParse(value, NumberStyles.Any, NumberFormatInfo.InvariantInfo, out v))
        {
            int index = UIElementBehavior.current.index;
            EffectEmitterKeyColor key = keys[index];
            key.value.a = v;
            keys[index] = key;

            editor.Refresh();
        }
    }

    void RedUpdated(string value)
    {
        float v;
        if(Single.TryParse(value, NumberStyles.Any, NumberFormatInfo.InvariantInfo, out v))
        {
            int index = UIElementBehavior.current.index;
            EffectEmitterKeyColor key = keys[index];
            key.value.r = v;
            keys[index] = key;

            editor.Refresh();
        }
    }

    void GreenUpdated(string value)
    {
        float v;
        if(Single.TryParse(value, NumberStyles.Any, NumberFormatInfo.InvariantInfo, out v))
        {
            int index = UIElementBehavior.current.index;
            EffectEmitterKeyColor key = keys[index];
            key.value.g = v;
            keys[index] = key;

            editor.Refresh();
        }
    }

    void BlueUpdated(string value)
    {
        float v;
        if(Single.TryParse(value, NumberStyles.Any, NumberFormatInfo.InvariantInfo, out v))
        {
            int index = UIElementBehavior.current.index;
            EffectEmitterKeyColor key = keys[index];
            key.value.b = v;
            keys[index] = key;

            editor.Refresh();
        }
    }

    protected override void PopulateKey(int disp)
    {
        base.PopulateKey(disp);

        // Four labelled rows go below the time row the base adds; the handlers are shared by all
        // slots and find their key by the index DisplayKey sets.
        alphaInput[disp] = Manager<UIManager>.Instance.AddInputBox(AddLabeledRow("Alpha", keyLayout[disp]), "").AddValueChangedHandler(AlphaUpdated);
        redInput[disp] = Manager<UIManager>.Instance.AddInputBox(AddLabeledRow("Red", keyLayout[disp]), "").AddValueChangedHandler(RedUpdated);
        greenInput[disp] = Manager<UIManager>.Instance.AddInputBox(AddLabeledRow("Green", keyLayout[disp]), "").AddValueChangedHandler(GreenUpdated);
        blueInput[disp] = Manager<UIManager>.Instance.AddInputBox(AddLabeledRow("Blue", keyLayout[disp]), "").AddValueChangedHandler(BlueUpdated);
    }

    protected override void DisplayKey(int disp, int entry)
    {
        base.DisplayKey(disp, entry);

        // Invariant culture always writes a dot as the decimal point, so the text parses back
        // through the invariant parse in the handlers.
        keyTimeInput[disp].SetText(keys[entry].time.ToString(CultureInfo.InvariantCulture)).SetIndex(entry);
        alphaInput[disp].SetText(keys[entry].value.a.ToString(CultureInfo.InvariantCulture)).SetIndex(entry);
        redInput[disp].SetText(keys[entry].value.r.ToString(CultureInfo.InvariantCulture)).SetIndex(entry);
        greenInput[disp].SetText(keys[entry].value.g.ToString(CultureInfo.InvariantCulture)).SetIndex(entry);
        blueInput[disp].SetText(keys[entry].value.b.ToString(CultureInfo.InvariantCulture)).SetIndex(entry);
        keyDeleteButton[disp].SetIndex(entry);
    }

    public override void Refresh()
    {
        base.Refresh();

        // With keys at times 0.5 and 0.2 the order becomes 0.2, 0.5, so a key's index can change
        // here; the redraw below restamps every row.
        keys.Sort(delegate(EffectEmitterKeyColor a, EffectEmitterKeyColor b)
        {
            return a.time.CompareTo(b.time);
        });

        keysList.Refresh(keys.Count);
    }
}
