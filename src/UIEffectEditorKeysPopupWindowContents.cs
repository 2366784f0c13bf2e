/*
 * Base class for popups that edit time-ordered keys. It builds a fixed pool of three row slots
 * inside a vertical scroll list and leaves the key data to derived classes. Start creates the
 * list, fills each slot through the overridable PopulateKey, adds an Add Key button and refreshes;
 * the list then calls DisplayKey or DisplayBlankKey for each slot. Refresh always passes on to the
 * owning emitter editor, so SetEditor must be called before Start runs.
 */
using UnityEngine;
using UnityEngine.UI;

public class UIEffectEditorKeysPopupWindowContents : UIWindowContents
{
    public const int DisplayedKeys = 3;
    
    protected UILayoutBehavior[] keyLayout = new UILayoutBehavior[DisplayedKeys];
    protected UIInputBoxBehavior[] keyTimeInput = new UIInputBoxBehavior[DisplayedKeys];
    protected UIIconButtonBehavior[] keyDeleteButton = new UIIconButtonBehavior[DisplayedKeys];
    protected UIVerticalScrollList keysList;
    protected UIButtonBehavior addKeyButton;

    public UIEffectEmitterEditorWindowContents editor { get; private set; }
    public void SetEditor(UIEffectEmitterEditorWindowContents editor) { this.editor = editor; }
    protected virtual void PopulateKey(int disp)
    {
        UILayoutBehavior row = AddLabeledRow("Time", keyLayout[disp]);
        // Value changes update the time as it is typed, and ending the edit calls Refresh so
        // derived classes re-sort by the finished time.
        keyTimeInput[disp] = Manager<UIManager>.Instance.AddInputBox(row, "").AddValueChangedHandler(EditKeyTime).AddEndEditHandler(EndTimeEdit);
        keyDeleteButton[disp] = (UIIconButtonBehavior)Manager<UIManager>.Instance.AddIconButton(row, DeleteKey).SetIcon(ManagerBehavior.Instance.removeUISprite.texture).SetWidth(16).SetHeight(16);
    }
    private void EndTimeEdit(string value)
    {
        Refresh();
    }
    protected virtual void DisplayKey(int disp, int entry)
    {
        keyLayout[disp].SetActive(true);
    }
    protected virtual void DisplayBlankKey(int disp)
    {
        // A slot with no key is hidden, not destroyed, so it can be reused when the list scrolls
        // or grows.
        keyLayout[disp].SetActive(false);
    }
    protected virtual void EditKeyTime(string time) { }
    protected virtual void DeleteKey() { }
    protected virtual void AddKey() { }
    protected override void Start()
    {
        base.Start();

        keysList = Manager<UIManager>.Instance.AddVerticalScrollList(window, DisplayedKeys, DisplayKey, DisplayBlankKey, null, false, UIVerticalScrollList.Direction.TopToBottom);
        for(int i = 0; i < DisplayedKeys; i++)
        {
            keyLayout[i] = Manager<UIManager>.Instance.AddVerticalGroup(keysList);
            PopulateKey(i);
        }

        addKeyButton = Manager<UIManager>.Instance.AddButton(window, "Add Key", AddKey);
        Refresh();
    }
    public override void Refresh()
    {
        base.Refresh();
        editor.Refresh();
    }
}
