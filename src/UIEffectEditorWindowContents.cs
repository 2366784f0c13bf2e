/*
 * Runs the effect editor window, with a preview image on the left and controls on the right for
 * picking, creating and editing one effect type at a time. The preview uses a static arena, camera
 * and render texture. The first Awake creates them, later windows reuse them, and OnDisable and
 * Awake hide and show the arena. Refresh(EffectType) is the hub: it swaps the current type,
 * rebuilds the preview actor and rewrites the controls. Id, name and emitter edits all lead back
 * to it, and emitter popups get this window as their editor.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class UIEffectEditorWindowContents : UIWindowContents
{
    private const int DisplayedEmitterCount = 5;
    /// <summary>
    /// Static, so every editor window draws into the same texture and arena instead of creating its
    /// own.
    /// </summary>
    private static RenderTexture renderTexture;
    private static GameObject previewArena;
    private static Camera previewCamera;

    private UILayoutBehavior controls;
    private UIImageBehavior preview;
    private EffectType type;
    private EffectActor previewActor;

    //Effect
    private UIButtonBehavior editEffectButton;
    private UIButtonBehavior newEffectButton;
    public UIInputBoxBehavior effectIdInput;
    public UIInputBoxBehavior effectNameInput;
    //Emitter
    private OctDatGlobalInitializer initializer;
    private UIVerticalScrollList effectEmitterList;
    private UILayoutBehavior[] effectEmitterLayout = new UILayoutBehavior[DisplayedEmitterCount];
    private UIButtonBehavior[] effectEmitterButton = new UIButtonBehavior[DisplayedEmitterCount];
    private UIIconButtonBehavior[] effectEmitterDeleteButton = new UIIconButtonBehavior[DisplayedEmitterCount];
    //Simulation
    private UIToggleBehavior emitToggle;

    private void ClickedNew()
    {
        Refresh(new EffectType(new OctDatGlobalInitializer()));
    }

    private void ClickedType()
    {
        UISelectionPopupWindowContents contents = Manager<UIManager>.Instance.AddPopoutWindow(UIElementBehavior.current as UIButtonBehavior).InstanceContents<UISelectionPopupWindowContents>();

        // The counter is shared across the whole visit, so types without an id get distinct labels
        // numbered 1, 2 and so on in visit order.
        int unnamed = 1;
        Manager<EffectsManager>.Instance.VisitEffectTypes(delegate(EffectType type)
        {
            // Both null and empty ids fall through to the numbered label.
            if(type.id != null && type.id != "")
                contents.AddOption(type.id, type);
            else
                contents.AddOption("No Id " + (unnamed++), type);
        });

        contents.AddCallback(TypeChosen);
    }

    private void TypeChosen(string name, object obj)
    {
        Refresh(obj as EffectType);
    }

    private void Close()
    {
        // The actor is destroyed and cleared before the window goes, so no preview actor from this
        // window is left behind.
        if(previewActor != null)
        {
            previewActor.Destroy();
            previewActor = null;
        }
        Destroy(window.gameObject);
    }

    //Emitters
    private void ClickedEmitter()
    {
        EditEmitter(UIElementBehavior.current.obj as EffectEmitterType);
    }

    private void EditEmitter(EffectEmitterType type)
    {
        // The popout is anchored to the button that was clicked, read from the current element.
        UIEffectEmitterEditorWindowContents contents = Manager<UIManager>.Instance.AddPopoutWindow(UIElementBehavior.current as UIButtonBehavior).InstanceContents<UIEffectEmitterEditorWindowContents>();
        contents.SetEditor(this);
        contents.SetType(type);
    }

    private void RemoveEmitter()
    {
        // DisplayEmitter stamped this index on the delete button, so it points at the shown
        // emitter in type.emitters.
        int index = UIElementBehavior.current.index;
        type.emitters.RemoveAt(index);
        Refresh();
    }

    private void AddEmitter()
    {
        // New emitters are always image emitters, run through PostInit before they join the list.
        ImageEffectEmitterType imageType = new ImageEffectEmitterType(initializer);
        imageType.PostInit();
        type.emitters.Add(imageType);
        Refresh();
    }

    private void UpdateId(string id)
    {
        // Id and name are applied only at end of edit, so the preview and controls rebuild once
        // per finished edit, not once per keystroke.
        type.SetId(id);
        Refresh();
    }

    private void UpdateName(string name)
    {
        type.name = name;
        Refresh();
    }

    private void CopyOctDat()
    {
        // Serialises the current type through the OctDat manager and places the text on the system
        // clipboard.
        GUIUtility.systemCopyBuffer = Manager<OctDatManager>.Instance.GenerateOctDat(type);
    }

    public void Refresh(EffectType newType)
    {
        type = newType;

        // The previous actor is destroyed before the new one replaces the reference.
        if(previewActor != null)
            previewActor.Destroy();

        previewActor = new EffectActor(type, previewArena.transform.position);
        previewActor.SetUnscaledTime(true);
        previewActor.SetBillboardCamera(previewCamera);

        // A null id or name shows as empty text.
        effectIdInput.SetText(type.id != null ? type.id : "");
        effectNameInput.SetText(type.name != null ? type.name : "");

        // The count decides how many of the five emitter slots are filled; DisplayBlankEmitter
        // hides the rest.
        effectEmitterList.Refresh(type.emitters.Count);

        editEffectButton.SetText(type.id);

        emitToggle.SetValue(UIToggleBehavior.Value.On);
    }

    private void DisplayEmitter(int disp, int entry)
    {
        effectEmitterLayout[disp].SetActive(true);
        effectEmitterButton[disp].SetText(type.emitters[entry].id);
        // The emitter is stored on the button, so ClickedEmitter can open its editor without an
        // index.
        effectEmitterButton[disp].SetObject(type.emitters[entry]);
        effectEmitterDeleteButton[disp].SetIndex(entry);
    }

    private void DisplayBlankEmitter(int disp)
    {
        effectEmitterLayout[disp].SetActive(false);
    }

    private void ToggleEmit(UIToggleBehavior.Value value)
    {
        // The toggle value is ignored, so any change stops the actor. Update builds a fresh one
        // once the actor reports destroyed and sets the toggle back to On.
        previewActor.Stop();
    }

    protected override void Awake()
    {
        base.Awake();

        //Render texture and preview arena
        if(previewArena == null)
        {
            renderTexture = new RenderTexture(1024, 1024, 16);
            previewArena = Instantiate(ManagerBehavior.Instance.prefabs[(int)ManagerBehavior.Prefab.Editor]);
            // The arena sits at a fixed point far from the origin, and preview actors are spawned
            // at this position.
            previewArena.transform.position = new Vector3(-2000, -1000, -1000);

            previewCamera = previewArena.GetComponentInChildren<Camera>();
            // At 1.5 up and 1.5 along z, turned 45 degrees down and 180 about y, the camera looks
            // at the arena origin, assuming the arena is not rotated.
            previewCamera.transform.localPosition = new Vector3(0, 1.5f, 1.5f);
            previewCamera.transform.rotation = Quaternion.Euler(45, 180, 0);
            previewCamera.targetTexture = renderTexture;

            Manager<EffectsManager>.Instance.SetEditorCamera(previewCamera);
        }
        else
        {
            previewArena.gameObject.SetActive(true);
        }

        window.SetChildAlignment(TextAnchor.MiddleCenter);
        Manager<UIManager>.Instance.AddLabel(window, "Effect Editor").SetFontStyle(FontStyles.Bold).SetFontSize(24).SetAlignment(TextAlignmentOptions.Center).SetFontColor(ManagerBehavior.Instance.titleTextColor).SetWidth(525).SetHeight(40);

        UILayoutBehavior sides = Manager<UIManager>.Instance.AddHorizontalGroup(window);
        sides.SetPadding(new RectOffset(8, 8, 8, 8));
        sides.SetSpacing(8);
        
        preview = (UIImageBehavior)Manager<UIManager>.Instance.AddImage(sides, renderTexture).SetWidth(512).SetHeight(512);

        controls = Manager<UIManager>.Instance.AddVerticalGroup(sides);

        Manager<UIManager>.Instance.AddLabel(controls, "Effects").SetAlignment(TextAlignmentOptions.Center);
        editEffectButton = Manager<UIManager>.Instance.AddButton(AddLabeledRow("Edit", controls), "", ClickedType);
        Manager<UIManager>.Instance.AddButton(controls, "New Effect", ClickedNew).SetWidth(160);
        
        Manager<UIManager>.Instance.AddLabel(controls, "Effect").SetAlignment(TextAlignmentOptions.Center);
        effectIdInput = Manager<UIManager>.Instance.AddInputBox(AddLabeledRow("Id", controls), "").AddEndEditHandler(UpdateId);
        effectNameInput = Manager<UIManager>.Instance.AddInputBox(AddLabeledRow("Name", controls), "").AddEndEditHandler(UpdateName);

        Manager<UIManager>.Instance.AddLabel(controls, "Emitters").SetAlignment(TextAlignmentOptions.Center);

        effectEmitterList = Manager<UIManager>.Instance.AddVerticalScrollList(controls, DisplayedEmitterCount, DisplayEmitter, DisplayBlankEmitter);

        for(int i = 0; i < DisplayedEmitterCount; i++)
        {
            effectEmitterLayout[i] = Manager<UIManager>.Instance.AddHorizontalGroup(effectEmitterList);
            effectEmitterButton[i] = Manager<UIManager>.Instance.AddButton(effectEmitterLayout[i], "", ClickedEmitter);
            effectEmitterDeleteButton[i] = (UIIconButtonBehavior)Manager<UIManager>.Instance.AddIconButton(effectEmitterLayout[i], RemoveEmitter).SetIcon(ManagerBehavior.Instance.removeUISprite.texture).SetWidth(20).SetHeight(20);
        }
        // All five slots start blank until ClickedNew below loads a type.
        effectEmitterList.Refresh(0);

        Manager<UIManager>.Instance.AddButton(controls, "Add Emitter", AddEmitter);

        Manager<UIManager>.Instance.AddLabel(controls, "Simulation").SetAlignment(TextAlignmentOptions.Center);
        emitToggle = Manager<UIManager>.Instance.AddToggle(AddLabeledRow("Emit", controls), ToggleEmit);

        Manager<UIManager>.Instance.AddLabel(controls, "Save").SetAlignment(TextAlignmentOptions.Center);
        Manager<UIManager>.Instance.AddButton(controls, "Copy OctDat", CopyOctDat).SetWidth(160);
        
        Manager<UIManager>.Instance.AddButton(window, "Close", Close);

        // Loading a fresh effect here sets type and previewActor before any handler can use them.
        ClickedNew();
    }

    protected override void OnDisable()
    {
        base.OnDisable();

        // Hides the shared arena while this window is disabled; the next Awake shows it again.
        previewArena.gameObject.SetActive(false);
    }

    public void Update()
    {
        // Rebuilds the preview with the same settings as Refresh whenever the current actor has
        // been destroyed, so the effect starts over.
        if(previewActor != null && previewActor.destroyed)
        {
            previewActor = new EffectActor(type, previewArena.transform.position);
            previewActor.SetUnscaledTime(true);
            previewActor.SetBillboardCamera(previewCamera);

            emitToggle.SetValue(UIToggleBehavior.Value.On);
        }
    }

    public override void Refresh()
    {
        // Reloads the current type, which also rebuilds the preview actor.
        Refresh(type);
    }
}
