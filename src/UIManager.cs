/*
 * Central UI service for the game: it builds and tracks screen-space widgets, popups, scenes,
 * tooltips and world-anchored overlays from prefabs held by ManagerBehavior.Instance, and plays
 * short UI sounds. Widget factories instantiate a prefab, parent it under a given element or a
 * fixed container, and return the component for further setup, often chained. Several keyed
 * registries (global elements, highlights, update badges) follow a last-registered-wins rule, and
 * removal only succeeds for the current holder. Tick drives two timed behaviours: opening the
 * tooltip popup after a hover delay, and closing tracked popups when the mouse is clicked outside
 * them. BeginInitialization must run after the shared assets have been added through AddAssets,
 * because it looks them up by id.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.UI;
using System;
using UnityEngine.Timeline;

public class UIManager : Manager<UIManager> {
    /// <summary>
    /// Popups that close on an outside click (see Tick) or through ClosePopups; the last entry is
    /// the topmost, most recent popup.
    /// </summary>
    [OctSaveIgnoreField]
    public List<UIWindowBehavior> popupStack = new List<UIWindowBehavior>();
    
    /// <summary>
    /// Maps a key to the single highlight currently claiming it; a later AddHighlightBehavior with
    /// the same key replaces the earlier one.
    /// </summary>
    [OctSaveIgnoreField]
    private Dictionary<string, UIHighlightBehavior> highlightBehs = new Dictionary<string, UIHighlightBehavior>();
    /// <summary>
    /// Update badges keyed by their globalKey; badges without a globalKey are never stored here.
    /// </summary>
    [OctSaveIgnoreField]
    private Dictionary<string, UIUpdatesBehavior>   updatesElements = new Dictionary<string, UIUpdatesBehavior>();
    
    /// <summary>
    /// Live scenes in creation order; PushScene appends and PopScene removes, so the list is not
    /// strictly last-in-first-out.
    /// </summary>
    [OctSaveIgnoreField]
    public List<UIScene> sceneStack = new List<UIScene>();
    
    /// <summary>
    /// Real time (Time.realtimeSinceStartup) when the current tooltip hover began; Tick opens the
    /// tooltip once more than 0.25 s has passed since this value.
    /// </summary>
    [OctSaveIgnoreField]
    public float tooltipHoverStart = 0f;
    
    /* Assets */
    
    [field: OctSaveIgnoreField]
    public SharedUIAssets sharedAssets { get; private set; }
    
    /// <summary>
    /// Registered asset bundles, searched linearly by id; duplicates are kept, and GetAssets
    /// returns the first match.
    /// </summary>
    [OctSaveIgnoreField]
    private List<UIAssets> assetsList = new List<UIAssets>();
    
    /// <summary>
    /// Must be called before BeginInitialization for the shared bundle, which is looked up there by
    /// id.
    /// </summary>
    public void AddAssets(UIAssets assets){
        this.assetsList.Add(assets);
    }
    
    /// <summary>
    /// Linear search by id; returns null when no bundle with that id has been added.
    /// </summary>
    public UIAssets GetAssets(string id){
        foreach(UIAssets assets in this.assetsList){
            if(assets.id == id){
                return assets;
            }
        }
        return null;
    }
    
    /* Windows */
    
    [field: OctSaveIgnoreField]
    public UITrayWindowContents trayWindow { get; private set; }
    [field: OctSaveIgnoreField]
    public UIStatusWindowContents statusWindow { get; private set; }
    
    /* Highlights */
    
    public void AddHighlightBehavior(string key, UIHighlightBehavior beh){
        // Overwrites any earlier behaviour under the same key, so the newest caller owns the
        // highlight.
        this.highlightBehs[key] = beh;
    }
    
    /// <summary>
    /// Removes the entry only if this exact behaviour still owns the key, so a behaviour that was
    /// replaced cannot remove its replacement when it is torn down.
    /// </summary>
    public void RemoveHighlightBehavior(string key, UIHighlightBehavior beh){
        UIHighlightBehavior find;
        if(!this.highlightBehs.TryGetValue(key, out find)) return;
        if(find == beh) {
            this.highlightBehs.Remove(key);
        }
    }
    
    /// <summary>
    /// A null key counts as not highlighted; the check is needed because Dictionary.ContainsKey
    /// throws on a null key.
    /// </summary>
    public bool IsHighlighted(string key){
        return key != null && this.highlightBehs.ContainsKey(key);
    }
    
    /* Updates */
    
    public void AddUpdates(UIUpdatesBehavior updates){
        // Badges without a globalKey are not tracked at all, so GetUpdates can never find them.
        if(updates.globalKey != null){
            this.updatesElements[updates.globalKey] = updates;
        }
    }
    
    /// <summary>
    /// Same ownership rule as RemoveHighlightBehavior: the entry is removed only if the stored
    /// badge is this instance.
    /// </summary>
    public void RemoveUpdates(UIUpdatesBehavior updates){
        if(updates.globalKey != null){
            UIUpdatesBehavior find;
            if(this.updatesElements.TryGetValue(updates.globalKey, out find) && find == updates){
                this.updatesElements.Remove(updates.globalKey);
            }
        }
    }
    
    /// <summary>
    /// The key must not be null, because Dictionary.TryGetValue throws on a null key; an unknown
    /// key returns null.
    /// </summary>
    public UIUpdatesBehavior GetUpdates(string key){
        UIUpdatesBehavior find;
        if(this.updatesElements.TryGetValue(key, out find)){
            return find;
        }
        return null;
    }
    
    /* Globals */
    
    [OctSaveIgnoreField]
    private Dictionary<string, UIElementBaseBehavior> globalElements = new Dictionary<string, UIElementBaseBehavior>();
    
    /// <summary>
    /// The key must not be null (Dictionary throws on a null key); an unknown key returns null.
    /// </summary>
    public UIElementBaseBehavior GetGlobal(string key){
        if(this.globalElements.ContainsKey(key)){
            return this.globalElements[key];
        }
        return null;
    }
    
    /// <summary>
    /// Last registration wins: if another element already holds this globalKey, that element has
    /// its key cleared with SetGlobalKey(null) before this one takes the slot.
    /// </summary>
    public void RegisterGlobal(UIElementBaseBehavior element){
        UIElementBaseBehavior previous;
        if(this.globalElements.TryGetValue(element.globalKey, out previous)){
            // Registering the same element twice is a no-op, which avoids clearing the key of the
            // element being registered.
            if(previous == element) return;
            // Clearing the previous holder's key means a later DeregisterGlobal from it looks up a
            // null key and leaves the new owner in place.
            previous.SetGlobalKey(null);
        }
        this.globalElements[element.globalKey] = element;
    }
    
    /// <summary>
    /// Removes the entry only when this element is the current holder, so an element that was
    /// displaced cannot evict the newer one.
    /// </summary>
    public void DeregisterGlobal(UIElementBaseBehavior element){
        UIElementBaseBehavior previous;
        if(this.globalElements.TryGetValue(element.globalKey, out previous)){
            if(previous == element){
                this.globalElements.Remove(element.globalKey);
            }
        }
    }
    
    /* Scenes */
    
    public T PushScene<T>() where T:UIScene {
        // Each scene starts from the same prefab, and the concrete UIScene subclass T is added as
        // a component at runtime.
        T scene = (GameObject.Instantiate(ManagerBehavior.Instance.prefabs[51]) as GameObject).AddComponent<T>();
        // Passing false for worldPositionStays keeps the prefab's local layout values relative to
        // the scenes container.
        scene.transform.SetParent(ManagerBehavior.Instance.scenes.transform, false);
        this.sceneStack.Add(scene);
        
        return scene;
    }
    
    /// <summary>
    /// GameObject.Destroy is deferred until the end of the frame, but the scene is dropped from
    /// sceneStack at once, so HasScene reports false immediately.
    /// </summary>
    public void PopScene(UIScene scene){
        GameObject.Destroy(scene.gameObject);
        this.sceneStack.Remove(scene);
    }
    
    public bool HasScene(UIScene scene){
        return this.sceneStack.Contains(scene);
    }
    
    /// <summary>
    /// Scans from index 0, so it finds any live scene of type T or a subclass of T.
    /// </summary>
    public bool HasScene<T>() where T:UIScene {
        for(int i = 0; i < this.sceneStack.Count; i++){
            if(this.sceneStack[i] is T){
                return true;
            }
        }
        return false;
    }
    
    /// <summary>
    /// Returns the oldest matching scene (lowest index) when several scenes of type T exist, or
    /// null when there are none.
    /// </summary>
    public T GetScene<T>() where T:UIScene {
        for(int i = 0; i < this.sceneStack.Count; i++){
            T maybeSceneType = this.sceneStack[i] as T;
            if(maybeSceneType != null){
                return maybeSceneType;
            }
        }
        return null;
    }

    /// <summary>
    /// Nesting counters: the Push/Pop pairs below change visibility only on the 0 to 1 and 1 to 0
    /// transitions.
    /// </summary>
    [field: OctSaveIgnoreField]
    public int gameUIDisabled { get; private set; }
    [field: OctSaveIgnoreField]
    public int ingameUIDisabled { get; private set; }
    
    /* Tooltip */
    
    [field: OctSaveIgnoreField]
    public UIElementBehavior tooltipElement { get; private set; }
    /// <summary>
    /// Popup showing the current tooltip; it is created with manual destruction, so it never enters
    /// popupStack and is destroyed only by the tooltip methods.
    /// </summary>
    [field: OctSaveIgnoreField]
    public UIWindowBehavior tooltipPopup { get; private set; }
    /// <summary>
    /// Elements under the pointer that are waiting for a tooltip; EndTooltipHover promotes one of
    /// them when the current tooltip element is left.
    /// </summary>
    private List<UIElementBehavior> tooltipStack = new List<UIElementBehavior>();
    
    /* Dragging */
    
    [field: OctSaveIgnoreField]
    public UIElementBehavior draggingElement { get; private set; }
    /// <summary>
    /// Stores the element only; clearing is done by passing null.
    /// </summary>
    public void SetDraggingElement(UIElementBehavior element){
        this.draggingElement = element;
    }
    
    /* Scaling */
    
    public CanvasScaler scaler{get;private set;}

    /// <summary>
    /// Order matters here: shared assets are resolved first, then the tray and status windows are
    /// built, and only then is the status gate registered, because its callback dereferences
    /// statusWindow.
    /// </summary>
    public override void BeginInitialization() {
        base.BeginInitialization();

        // The as cast yields null if the bundle with this id is missing or is not a
        // SharedUIAssets.
        this.sharedAssets = this.GetAssets("Oct.UI.Shared") as SharedUIAssets;

        // Goes through Manager<UIManager>.Instance rather than this; both refer to the same
        // manager when this is the registered instance.
        UILayoutBehavior outerTray = Manager<UIManager>.Instance.AddHorizontalGroup(ManagerBehavior.Instance.bottomRight);
        // RectOffset takes left, right, top, bottom, so the group gets 12 units of left padding
        // and 6 units of top padding.
        outerTray.SetPadding(new RectOffset(12, 0, 6, 0));

        // Tray
        UIWindowBehavior trayWindow = this.AddWindow(outerTray);
        // The window is created first as a generic shell, and its typed contents are instanced
        // into it afterwards.
        this.trayWindow = trayWindow.InstanceContents<UITrayWindowContents>();

        // Status
        UIWindowBehavior statusWindow = this.AddWindow(outerTray);
        this.statusWindow = statusWindow.InstanceContents<UIStatusWindowContents>();
        
        // When the gate changes, the status window's GameObject is shown or hidden to match the
        // gate's value.
        Manager<FlowManager>.Instance.AddGate("Oct.Flow.Status", (bool value)=>{
            this.statusWindow.window.SetActive(value);
        });
        
        /* Gates */
        Manager<FlowManager>.Instance.AddGate("Oct.Flow.Visibility");
        Manager<FlowManager>.Instance.AddGate("Oct.Flow.Kingdoms");

        // Create named visibility tags
        Manager<PropManager>.Instance.AddVisibileCategory("UI", true, this.UIChanged, null, null, true);
        // The "UI" category registered above calls UIChanged and this one calls
        // InWorldUIVisibilityChanged whenever their visibility changes.
        Manager<PropManager>.Instance.AddVisibileCategory("In World UI", true, this.InWorldUIVisibilityChanged, null, null, false);
        
        // Add hotkeys
        Manager<InputManager>.Instance.AddHotKey("Oct.Settings.Global.Controls.UI.ScaleUp", this.ScaleUIUp);
        // Scale up and down adjust the stored setting in steps of 0.25 (see ScaleUIUp and
        // ScaleUIDown).
        Manager<InputManager>.Instance.AddHotKey("Oct.Settings.Global.Controls.UI.ScaleDown", this.ScaleUIDown);
        Manager<InputManager>.Instance.AddHotKey("Oct.Settings.Global.Controls.UI.Toggle", this.ToggleUI);
        
        /* Scaling */
        this.scaler = ManagerBehavior.Instance.canvas.GetComponent<CanvasScaler>();
        // The scaler starts from the saved UI scale; within this method the factor is set only
        // once, at initialization.
        this.scaler.scaleFactor = Manager<SettingsManager>.Instance.GetGlobalFloatValue("Oct.Settings.Global.Graphics.UIScale");
    }
    
    /* Scaling */
    
    public void ScaleUIUp(){
        // Reads the stored scale and writes it back 0.25 higher, e.g. 1.0 becomes 1.25; no bounds
        // are applied here.
        Manager<SettingsManager>.Instance.SetGlobalFloatValue("Oct.Settings.Global.Graphics.UIScale", Manager<SettingsManager>.Instance.GetGlobalFloatValue("Oct.Settings.Global.Graphics.UIScale") + 0.25f);
    }
    
    public void ScaleUIDown(){
        // Writes the stored scale back 0.25 lower, e.g. 1.25 becomes 1.0; no bounds are applied
        // here.
        Manager<SettingsManager>.Instance.SetGlobalFloatValue("Oct.Settings.Global.Graphics.UIScale", Manager<SettingsManager>.Instance.GetGlobalFloatValue("Oct.Settings.Global.Graphics.UIScale") - 0.25f);
    }
    
    /* Debugging */
    
    public void ToggleUI(){
        // The hotkey works only when ManagerBehavior.IncludeDebug is set; otherwise pressing it
        // has no effect.
        if(ManagerBehavior.IncludeDebug){
            Manager<PropManager>.Instance.SetVisibleManual("UI", !Manager<PropManager>.Instance.IsVisible("UI"));
        }
    }
    
    /* General */
    
    public void UIChanged(){
        // Disabling the Canvas component hides all of its UI without deactivating any GameObjects,
        // so component state is kept.
        ManagerBehavior.Instance.canvas.enabled = Manager<PropManager>.Instance.IsVisible("UI");
    }
    
    /// <summary>
    /// Calls nest: two pushes need two pops before the UI returns, and only the first push actually
    /// hides it.
    /// </summary>
    public void PushGameUIDisabled(){
        this.gameUIDisabled += 1;
        if(this.gameUIDisabled == 1){
            this.SetGameUIEnabled(false);
        }
    }
    
    /// <summary>
    /// Re-enables only when the count returns to exactly zero; e.g. after push, push, pop the count
    /// is 1 and the UI stays hidden.
    /// </summary>
    public void PopGameUIDisabled(){
        this.gameUIDisabled -= 1;
        if(this.gameUIDisabled == 0){
            this.SetGameUIEnabled(true);
        }
    }
    
    /// <summary>
    /// Separate counter for the gameUI object, with the same 0 to 1 transition rule as
    /// PushGameUIDisabled.
    /// </summary>
    public void PushInGameUIDisabled(){
        this.ingameUIDisabled += 1;
        if(this.ingameUIDisabled == 1){
            // Character UI is refreshed after the toggle so it can react to the new active state.
            ManagerBehavior.Instance.gameUI.SetActive(false);
            Manager<CharacterManager>.Instance.RefreshUI();
        }
    }
    
    /// <summary>
    /// Restores gameUI only when the last outstanding push is popped.
    /// </summary>
    public void PopInGameUIDisabled(){
        this.ingameUIDisabled -= 1;
        if(this.ingameUIDisabled == 0){
            ManagerBehavior.Instance.gameUI.SetActive(true);
            Manager<CharacterManager>.Instance.RefreshUI();
        }
    }
    
    /// <summary>
    /// Toggles the outline and selection layers and each of the screen-anchor containers listed
    /// here; popups, scenes, the in-world layer and the canvas itself are not touched.
    /// </summary>
    private void SetGameUIEnabled(bool enabled){
        ManagerBehavior.Instance.outlines.gameObject.SetActive(enabled);
        ManagerBehavior.Instance.selection.gameObject.SetActive(enabled);
        
        ManagerBehavior.Instance.upperLeft.gameObject.SetActive(enabled);
        ManagerBehavior.Instance.upperCenter.gameObject.SetActive(enabled);
        ManagerBehavior.Instance.upperRight.gameObject.SetActive(enabled);
        
        ManagerBehavior.Instance.center.gameObject.SetActive(enabled);
        
        ManagerBehavior.Instance.bottomLeft.gameObject.SetActive(enabled);
        ManagerBehavior.Instance.bottomRightOuter.gameObject.SetActive(enabled);
        
        // Front
        ManagerBehavior.Instance.frontUpperCenter.gameObject.SetActive(enabled);
        ManagerBehavior.Instance.frontBottomLeft.gameObject.SetActive(enabled);

        // Refreshed last, after every container has taken its new active state.
        Manager<CharacterManager>.Instance.RefreshUI();
    }
    
    public void InWorldUIVisibilityChanged(){
        // Syncs the in-world overlay layer with the "In World UI" visibility category.
        ManagerBehavior.Instance.inWorld.gameObject.SetActive(Manager<PropManager>.Instance.IsVisible("In World UI"));
    }
    
    /* Tooltip */

    public void BeginTooltipHover(UIElementBehavior element){
        // Re-entering the current element, or one already queued, changes nothing, so the hover
        // timer is not restarted.
        if(element == this.tooltipElement) return;
        // Queued elements keep their place and are not pushed again.
        if(this.tooltipStack.Contains(element)) return;
        if(this.tooltipElement != null){
            // A descendant of the current tooltip element takes over: the current popup is closed
            // and the current element is queued so it can come back when the child is left.
            if(element.transform.IsChildOf(this.tooltipElement.transform)){
                if(this.tooltipPopup != null){
                    GameObject.Destroy(this.tooltipPopup.gameObject);
                    this.tooltipPopup = null;
                }
                // The displaced parent is queued here; the timer is then restarted below for the
                // child.
                this.tooltipStack.Add(this.tooltipElement);
            } else {
                // A non-descendant entered while another tooltip is active only waits in the
                // queue; the current tooltip is kept.
                this.tooltipStack.Add(element);
                return;
            }
        }
        // Reached with no current element or for a descendant; restarting the timer delays the
        // popup by 0.25 s in Tick.
        this.tooltipElement = element;
        this.tooltipHoverStart = Time.realtimeSinceStartup;
    }
    
    public void EndTooltipHover(UIElementBehavior element){
        // Removing first handles an element that was only queued and never shown.
        this.tooltipStack.Remove(element);
        if(this.tooltipElement == element){
            this.tooltipElement = null;
            // float.MaxValue makes the Tick delay test negative, so no popup opens until a new
            // hover sets a real start time.
            this.tooltipHoverStart = float.MaxValue;
            if(this.tooltipPopup != null){
                GameObject.Destroy(this.tooltipPopup.gameObject);
                this.tooltipPopup = null;
            }
            
            // Picks the deepest queued element in a parent chain: e.g. with queue [panel,
            // button-inside-panel] the button replaces the panel as root and becomes current.
            if(this.tooltipStack.Count > 0){
                UIElementBehavior root = this.tooltipStack[0];
                // Each later entry that is a child of the running root becomes the new root;
                // entries in other branches are skipped.
                for(int i = 1; i < this.tooltipStack.Count; i++){
                    if(this.tooltipStack[i].transform.IsChildOf(root.transform)){
                        root = this.tooltipStack[i];
                    }
                }
                // The promoted element leaves the queue and restarts the hover delay, so its
                // tooltip opens 0.25 s later.
                this.tooltipStack.Remove(root);
                this.tooltipElement = root;
                this.tooltipHoverStart = Time.realtimeSinceStartup;
            }
        }
    }

    public void ResetTooltipHover(UIElementBehavior element){
        // Only the current element can reset; the open popup is destroyed and Tick rebuilds it
        // after a fresh 0.25 s delay.
        if(this.tooltipElement == element){
            this.tooltipHoverStart = Time.realtimeSinceStartup;
            if(this.tooltipPopup != null){
                GameObject.Destroy(this.tooltipPopup.gameObject);
                this.tooltipPopup = null;
            }
        }
    }
    
    /* Utility */
    
    public bool IsSkip(char character){
        // Double quote and @ count as skip characters; no other character does.
        return character == '"' || character == '@';
    }
    
    /// <summary>
    /// The ten characters listed below count as punctuation; a newline is included, while a space
    /// counts as a separator instead.
    /// </summary>
    public bool IsPunctuation(char character){
        switch (character) {
            case '!':
            case '(':
            case ')':
            case '.':
            case ',':
            case '&':
            case '-':
            case ':':
            case '?':
            case '\n':
                return true;
        }
        return false;
    }
    
    /// <summary>
    /// Only the plain space counts as a separator; tabs and other whitespace do not.
    /// </summary>
    public bool IsSeparator(char character){
        return character == ' ';
    }

    /* Sounds */
    
    [OctSaveIgnoreField]
    private List<AudioSource> audioSources = new List<AudioSource>();
    
    /// <summary>
    /// Returns the clip length in seconds adjusted for pitch, or 0 when the handle, its resolved
    /// path or its loaded clip is missing.
    /// </summary>
    public float PlayAudio(IAudioHandle audio, float volume = 1f, float pitch = 1f){
        if(audio == null){ return 0; }
            
        // Resolve may return null, and nothing is played in that case.
        AudioClipPath path = audio.Resolve();
        if(path == null){ return 0; }
                        
        AudioClipHandle handle = path.GetClip();
        // The loaded clip must be present; the return at this point happens before Played and Free
        // are called.
        if(handle.loadedClip == null){ return 0; }
            
        AudioSource target = null;
        
        // Reuses the first source that is not currently playing, so the pool grows only while
        // sounds overlap.
        for(int i = 0; i < this.audioSources.Count; i++){
            if(!this.audioSources[i].isPlaying){
                target = this.audioSources[i];
                break;
            }
        }
        
        // The caller's volume is a multiplier on the clip's own volume, e.g. 0.5 requested with a
        // handle volume of 0.8 plays at 0.4.
        volume *= handle.volume;
        
        // A new source is added to the ManagerBehavior GameObject and routed to the UI mixer
        // group, and it is kept in the pool for later reuse.
        if(target == null){
            target = ManagerBehavior.Instance.gameObject.AddComponent<AudioSource>();
            
            target.outputAudioMixerGroup = ManagerBehavior.Instance.uiMixerGroup;
            
            // No doppler and a spatial blend of 0 make the source fully 2D, so the sound does not
            // depend on listener position.
            target.dopplerLevel = 0;
            target.spatialBlend = 0;
            
            this.audioSources.Add(target);
        }

        target.clip = handle.loadedClip;
        target.loop = false;
        target.volume = volume;
        target.pitch = pitch;
        target.Play();
        
        // Played and then Free are called on the path only after playback has started.
        path.Played();
        path.Free();
        
        // Playback time scales inversely with pitch, e.g. a 2 s clip at pitch 2 returns 1 s.
        return handle.loadedClip.length / pitch;
    }
    
    /* Popups */

    public UIWindowBehavior AddModalPopupWindow(){
        // Same window prefab as the other popups, sized to its content with minimum-size fitting
        // on both axes.
        GameObject popupObj = GameObject.Instantiate(ManagerBehavior.Instance.prefabs[9]);
        ContentSizeFitter fitter = popupObj.AddComponent<ContentSizeFitter>();
        fitter.horizontalFit = ContentSizeFitter.FitMode.MinSize;
        fitter.verticalFit = ContentSizeFitter.FitMode.MinSize;
        popupObj.transform.SetParent(ManagerBehavior.Instance.popups.transform, false);
        UIWindowBehavior popup = popupObj.GetComponent<UIWindowBehavior>();
        popup.isPopup = true;
        RectTransform rTransform = popupObj.GetComponent<RectTransform>();
        popupObj.GetComponent<RectTransform>().pivot = new Vector2(0.5f, 0.5f);
        // With a centred pivot, the popup's middle sits at the screen centre in screen-space
        // coordinates.
        rTransform.position = new Vector3(Screen.width * 0.5f, Screen.height * 0.5f);
        // Modal popups are always tracked, so they close on an outside click or through
        // ClosePopups.
        this.popupStack.Add(popup);
        return popup;
    }

    /// <summary>
    /// Convenience wrapper: it places the popup at the cursor or at the screen centre and then
    /// applies the follow-mouse setting.
    /// </summary>
    public UIWindowBehavior AddPopupWindow(bool atMouse = true, bool followMouse = false, bool manualDestruction = false) {
        UIWindowBehavior popup = null;
        if(atMouse){
            // The offset puts the popup 10 pixels right of and 10 pixels below the cursor, and the
            // top-left pivot makes it extend down and to the right.
            popup = this.AddPopupWindow(Input.mousePosition + new Vector3(10, -10), manualDestruction);
            popup.GetComponent<RectTransform>().pivot = new Vector2(0, 1);
        } else {
            // Centred placement keeps the (0.5, 1) pivot from the overload, so the top edge is
            // centred on the screen middle.
            popup = this.AddPopupWindow(new Vector3(Screen.width * 0.5f, Screen.height * 0.5f), manualDestruction);
        }
        popup.SetFollowMouse(followMouse);
        return popup;
    }
    
    /// <summary>
    /// With manualDestruction set, the popup is not tracked, so neither outside clicks nor
    /// ClosePopups remove it and the caller must destroy it.
    /// </summary>
    public UIWindowBehavior AddPopupWindow(Vector3 position, bool manualDestruction = false){
        GameObject popupObj = GameObject.Instantiate(ManagerBehavior.Instance.prefabs[9]);
        ContentSizeFitter fitter = popupObj.AddComponent<ContentSizeFitter>();
        fitter.horizontalFit = ContentSizeFitter.FitMode.MinSize;
        fitter.verticalFit = ContentSizeFitter.FitMode.MinSize;
        popupObj.transform.SetParent(ManagerBehavior.Instance.popups.transform, false);
        RectTransform rTransform = popupObj.GetComponent<RectTransform>();
        // The top-centre pivot means the given position marks the middle of the popup's top edge.
        rTransform.pivot = new Vector2(0.5f, 1f);
        rTransform.position = position;
        UIWindowBehavior popup = popupObj.GetComponent<UIWindowBehavior>();
        popup.isPopup = true;
        // Forces the window image fully opaque while keeping its RGB colour.
        popup.SetColor(popup.image.color.WithAlpha(1f));
        // Untracked popups (the tooltip popup among them) survive mouse clicks in Tick.
        if(!manualDestruction){
            this.popupStack.Add(popup);
        }

        return popup;
    }
    
    public UIWindowBehavior AddPopoutWindow(UIElementBehavior parent, bool manualDestruction = false){
        // The parent must have a RectTransform; otherwise the as cast yields null and the corner
        // lookup fails.
        RectTransform rTParent = parent.transform as RectTransform;
        Vector3[] parentTLBR = new Vector3[4];
        // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right in that order, so
        // index 2 is the parent's top-right corner.
        rTParent.GetWorldCorners(parentTLBR);

        GameObject popupObj = GameObject.Instantiate(ManagerBehavior.Instance.prefabs[9]);
        ContentSizeFitter fitter = popupObj.AddComponent<ContentSizeFitter>();
        fitter.horizontalFit = ContentSizeFitter.FitMode.MinSize;
        fitter.verticalFit = ContentSizeFitter.FitMode.MinSize;
        popupObj.GetComponent<RectTransform>().pivot = new Vector2(0, 1);
        popupObj.transform.SetParent(ManagerBehavior.Instance.popups.transform, false);
        RectTransform rTransform = popupObj.GetComponent<RectTransform>();
        if(parent is UIWindowBehavior){
            // Window parents get the popout's top-left corner exactly on their top-right corner.
            rTransform.position = parentTLBR[2];
        } else {
            // Other elements get a nudge of 3 units right and 6 units up from their top-right
            // corner.
            rTransform.position = parentTLBR[2] + new Vector3(3, 6);
        }
        UIWindowBehavior popup = popupObj.GetComponent<UIWindowBehavior>();
        popup.isPopup = true;
        popup.SetFollowMouse(false);
        popup.SetColor(popup.image.color.WithAlpha(1f));
        if(!manualDestruction){
            this.popupStack.Add(popup);
        }

        return popup;
    }
    
    /// <summary>
    /// Destroys tracked popups from the top of the stack down; untracked popups (manual
    /// destruction) are left alone.
    /// </summary>
    public void ClosePopups(){
        while(this.popupStack.Count > 0){
            // The last entry is removed from the list before its GameObject is destroyed.
            UIWindowBehavior popup = this.popupStack[this.popupStack.Count - 1];
            this.popupStack.RemoveAt(this.popupStack.Count - 1);
            GameObject.Destroy(popup.gameObject);
        }
    }
    
    /* Elements */
    
    public UIWindowBehavior AddWindow(UIElementBaseBehavior parent) {
        // Parenting under the given element with worldPositionStays false keeps prefab-relative
        // layout; AddPadding and the other screen-space factories below do the same.
        GameObject instance = GameObject.Instantiate(ManagerBehavior.Instance.prefabs[9]);
        instance.transform.SetParent(parent.transform, false);
        // Searched in children, so the window component may sit below the prefab root.
        return instance.GetComponentInChildren<UIWindowBehavior>();
    }
    
    public UIPaddingBehavior AddPadding(UIElementBaseBehavior parent) {
        // Returns the component on the prefab root; it is null if the root lacks it.
        GameObject instance = GameObject.Instantiate(ManagerBehavior.Instance.prefabs[27]);
        instance.transform.SetParent(parent.transform, false);
        return instance.GetComponent<UIPaddingBehavior>();
    }

    public UIButtonBehavior AddButton(UIElementBaseBehavior parent, string text = null, Action onClick = null) {
        // A null text and a null onClick are passed straight to SetText and AddLeftClickHandler.
        GameObject instance = GameObject.Instantiate(ManagerBehavior.Instance.prefabs[8]);
        instance.transform.SetParent(parent.transform, false);
        UIButtonBehavior btn = instance.GetComponent<UIButtonBehavior>();
        // SetText returns the button, which allows the click handler to be chained.
        btn.SetText(text).AddLeftClickHandler(onClick);
        return btn;
    }
    
    public UIColorButtonBehavior AddColorButton(UIElementBaseBehavior parent, Action onClick) {
        GameObject instance = GameObject.Instantiate(ManagerBehavior.Instance.prefabs[65]);
        instance.transform.SetParent(parent.transform, false);
        UIColorButtonBehavior btn = instance.GetComponent<UIColorButtonBehavior>();
        btn.AddLeftClickHandler(onClick);
        return btn;
    }
    
    public UIIconButtonBehavior AddIconButton(UIElementBaseBehavior parent, Action onClick) {
        GameObject instance = GameObject.Instantiate(ManagerBehavior.Instance.prefabs[49]);
        instance.transform.SetParent(parent.transform, false);
        UIIconButtonBehavior btn = instance.GetComponent<UIIconButtonBehavior>();
        btn.AddLeftClickHandler(onClick);
        return btn;
    }
    
    /// <summary>
    /// Overload for callers that do not need the label; it forwards to the out version with the
    /// same width.
    /// </summary>
    public UILayoutBehavior AddLabeledRow(UIElementBaseBehavior parent, string caption, float width = 100) {
        UILabelBehavior _label;
        return this.AddLabeledRow(parent, caption, out _label, width);
    }
    
    /// <summary>
    /// Builds a horizontal row with right-aligned children and a fixed-width caption label, and
    /// returns the row so the caller can add the field after the label.
    /// </summary>
    public UILayoutBehavior AddLabeledRow(UIElementBaseBehavior parent, string caption, out UILabelBehavior label, float width = 100) {
        // Right alignment pushes the row's controls toward the right edge.
        UILayoutBehavior row = this.AddHorizontalGroup(parent).SetChildAlignment(TextAnchor.MiddleRight);

        label = this.AddLabel(row, caption).SetWidth(width) as UILabelBehavior;
        
        return row;
    }
    
    /// <summary>
    /// Centred horizontal group with a fixed width, 50 by default.
    /// </summary>
    public UILayoutBehavior AddCenteredLayout(UIElementBaseBehavior parent, float width = 50) {
        return this.AddHorizontalGroup(parent).SetChildAlignment(TextAnchor.MiddleCenter).SetWidth(width) as UILayoutBehavior;
    }
    
    /// <summary>
    /// Labels default to not being raycast targets, so they do not block clicks or hover on
    /// elements behind them.
    /// </summary>
    public UILabelBehavior AddLabel(UIElementBaseBehavior parent, string text = "", bool raycastTarget = false) {
        GameObject instance = GameObject.Instantiate(ManagerBehavior.Instance.prefabs[10]);
        instance.transform.SetParent(parent.transform, false);
        UILabelBehavior label = instance.GetComponent<UILabelBehavior>();
        label.SetText(text);
        label.SetRaycastTarget(raycastTarget);
        return label;
    }

    public UIClickableLabelBehavior AddClickableLabel(UIElementBaseBehavior parent, string text, Action onClick) {
        GameObject instance = GameObject.Instantiate(ManagerBehavior.Instance.prefabs[46]);
        instance.transform.SetParent(parent.transform, false);
        UIClickableLabelBehavior label = instance.GetComponent<UIClickableLabelBehavior>();
        label.SetText(text);
        label.AddLeftClickHandler(onClick);
        return label;
    }

    public UIInputBoxBehavior AddInputBox(UIElementBaseBehavior parent, string text = "") {
        GameObject instance = GameObject.Instantiate(ManagerBehavior.Instance.prefabs[48]);
        instance.transform.SetParent(parent.transform, false);
        UIInputBoxBehavior box = instance.GetComponent<UIInputBoxBehavior>();
        box.SetText(text);
        return box;
    }
    
    /// <summary>
    /// onToggle may be null and is passed to AddOnToggle as is.
    /// </summary>
    public UIToggleBehavior AddToggle(UIElementBaseBehavior parent, UnityEngine.Events.UnityAction<UIToggleBehavior.Value> onToggle = null) {
        GameObject instance = GameObject.Instantiate(ManagerBehavior.Instance.prefabs[15]);
        instance.transform.SetParent(parent.transform, false);
        UIToggleBehavior toggle = instance.GetComponent<UIToggleBehavior>();
        toggle.AddOnToggle(onToggle);
        return toggle;
    }

    public UISliderBehavior AddSlider(UIElementBaseBehavior parent) {
        GameObject instance = GameObject.Instantiate(ManagerBehavior.Instance.prefabs[41]);
        instance.transform.SetParent(parent.transform, false);
        return instance.GetComponent<UISliderBehavior>();
    }

    // ImageBehavior
    
    public UIImageBehavior AddImage(UIElementBaseBehavior parent, Texture texture = null, bool sizeToImage = false, float sizeToImageScale = 1){
        // Texture may be null; SizeToImage is applied only when sizeToImage is set, using the
        // given scale.
        GameObject instance = GameObject.Instantiate(ManagerBehavior.Instance.prefabs[17]);
        instance.transform.SetParent(parent.transform, false);
        
        UIImageBehavior img = instance.GetComponent<UIImageBehavior>();
        img.SetTexture(texture);
        
        if(sizeToImage){
            img.SizeToImage(sizeToImageScale);
        }
        
        return img;
    }

    public UISpriteBehavior AddSprite(UIElementBaseBehavior parent, Sprite sprite){
        GameObject instance = GameObject.Instantiate(ManagerBehavior.Instance.prefabs[63]);
        instance.transform.SetParent(parent.transform, false);
        
        UISpriteBehavior img = instance.GetComponent<UISpriteBehavior>();
        img.SetSprite(sprite);
        
        return img;
    }

    public UIPortraitBehavior AddPortrait(UIElementBaseBehavior parent, Texture texture, string name) {
        GameObject instance = GameObject.Instantiate(ManagerBehavior.Instance.prefabs[26]);
        instance.transform.SetParent(parent.transform, false);
        
        UIPortraitBehavior img = instance.GetComponent<UIPortraitBehavior>();
        img.SetTexture(texture);
        img.SetText(name);
        
        return img;
    }
    
    public UIResearchProgressBehavior AddResearchProgress(UIElementBaseBehavior parent, Texture texture, string caption, float progress) {
        GameObject instance = GameObject.Instantiate(ManagerBehavior.Instance.prefabs[54]);
        instance.transform.SetParent(parent.transform, false);
        
        UIResearchProgressBehavior img = instance.GetComponent<UIResearchProgressBehavior>();
        img.SetTexture(texture);
        img.SetCaption(caption);
        img.SetProgress(progress);
        
        return img;
    }
    
    public UIItemIconBehavior AddItemIcon(UIElementBaseBehavior parent, Item item) {
        GameObject instance = GameObject.Instantiate(ManagerBehavior.Instance.prefabs[23]);
        instance.transform.SetParent(parent.transform, false);
        UIItemIconBehavior img = instance.GetComponent<UIItemIconBehavior>();
        img.SetItem(item);
        return img;
    }
    
    public UIItemIconBehavior AddItemIcon(UIElementBaseBehavior parent, Texture texture, string text) {
        GameObject instance = GameObject.Instantiate(ManagerBehavior.Instance.prefabs[23]);
        instance.transform.SetParent(parent.transform, false);
        UIItemIconBehavior img = instance.GetComponent<UIItemIconBehavior>();
        img.SetTexture(texture);
        img.SetText(text);
        return img;
    }
    
    public UIAbilityIcon AddAbilityIcon(UIElementBaseBehavior parent, Texture texture = null, Texture modifier = null) {
        GameObject instance = GameObject.Instantiate(ManagerBehavior.Instance.prefabs[37]);
        instance.transform.SetParent(parent.transform, false);
        UIAbilityIcon img = instance.GetComponent<UIAbilityIcon>();
        img.SetIconTexture(texture);
        // The modifier texture is set only when one is given, whereas the icon texture is always
        // set, even to null.
        if(modifier != null){
            img.SetModifierTexture(modifier);
        }
        return img;
    }
    
    public UINeedBar AddNeedBar(UIElementBaseBehavior parent) {
        GameObject instance = GameObject.Instantiate(ManagerBehavior.Instance.prefabs[50]);
        instance.transform.SetParent(parent.transform, false);
        UINeedBar img = instance.GetComponent<UINeedBar>();
        return img;
    }

    public UILineBehavior AddLine(UIElementBaseBehavior parent, Vector3 from, Vector3 to) {
        // Lines go into the given parent's space, with from and to handed to the line behaviour.
        GameObject instance = GameObject.Instantiate(ManagerBehavior.Instance.prefabs[45]);
        instance.transform.SetParent(parent.transform, false);

        RectTransform rtEmp = instance.GetComponent<RectTransform>();
        // Moved to first sibling because UI draws in hierarchy order, so the line renders behind
        // the parent's other children.
        rtEmp.SetAsFirstSibling();

        UILineBehavior lineBehavior = instance.GetComponent<UILineBehavior>();
        lineBehavior.SetFrom(from);
        lineBehavior.SetTo(to);

        return lineBehavior;
    }
    
    /// <summary>
    /// The component is fetched before parenting; both happen before the caller sees the group.
    /// </summary>
    public UILayoutBehavior AddHorizontalGroup(UIElementBaseBehavior parent) {
        GameObject instance = GameObject.Instantiate(ManagerBehavior.Instance.prefabs[11]);
        UILayoutBehavior layout = instance.GetComponent<UILayoutBehavior>();
        instance.transform.SetParent(parent.transform, false);
        return layout;
    }

    public UILayoutBehavior AddVerticalGroup(UIElementBaseBehavior parent) {
        GameObject instance = GameObject.Instantiate(ManagerBehavior.Instance.prefabs[12]);
        UILayoutBehavior layout = instance.GetComponent<UILayoutBehavior>();
        instance.transform.SetParent(parent.transform, false);
        return layout;
    }

    public UIPanelBehavior AddPanel(UIElementBaseBehavior parent) {
        GameObject instance = GameObject.Instantiate(ManagerBehavior.Instance.prefabs[47]);
        UIPanelBehavior panel = instance.GetComponent<UIPanelBehavior>();
        instance.transform.SetParent(parent.transform, false);
        return panel;
    }

    public UIElementBehavior AddBlank(UIElementBaseBehavior parent) {
        GameObject instance = GameObject.Instantiate(ManagerBehavior.Instance.prefabs[53]);
        UIElementBehavior element = instance.GetComponent<UIElementBehavior>();
        instance.transform.SetParent(parent.transform, false);
        return element;
    }
    
    public UIElementBaseBehavior AddMask(UIElementBaseBehavior parent) {
        GameObject instance = GameObject.Instantiate(ManagerBehavior.Instance.prefabs[58]);
        UIElementBaseBehavior base_ = instance.GetComponent<UIElementBaseBehavior>();
        instance.transform.SetParent(parent.transform, false);
        return base_;
    }
    
    public UIVerticalScrollList AddVerticalScrollList(UIElementBaseBehavior parent, int displayRows, UIVerticalScrollListEntryDisplayCallback dispCallback, UIVerticalScrollListBlankDisplayCallback blankCallback, UIVerticalScrollListEntryFilter entryFilter = null, bool jitScrollbars = false, UIVerticalScrollList.Direction direction = UIVerticalScrollList.Direction.TopToBottom, int displaysPerRow = 1) {
        // Search happens in children, so the scroll list component may be nested inside the
        // prefab.
        GameObject instance = GameObject.Instantiate(ManagerBehavior.Instance.prefabs[28]);
        // Display rows, callbacks, filter, scrollbar mode and direction are all applied before the
        // list is returned.
        UIVerticalScrollList scroll = instance.GetComponentInChildren<UIVerticalScrollList>();
        instance.transform.SetParent(parent.transform, false);
        scroll.SetDisplays(displayRows, displaysPerRow);
        scroll.SetEntryDisplayCallback(dispCallback);
        scroll.SetBlankDisplayCallback(blankCallback);
        scroll.SetEntryFilter(entryFilter);
        scroll.SetJitScrollbars(jitScrollbars);
        scroll.SetDirection(direction);
        // Without a LayoutGroup on the parent nothing else sizes the list, so a minimum-size
        // fitter is added; under a layout group the group controls the size.
        if(parent.GetComponent<LayoutGroup>() == null) {
            ContentSizeFitter fitter = instance.AddComponent<ContentSizeFitter>();
            fitter.horizontalFit = ContentSizeFitter.FitMode.MinSize;
            fitter.verticalFit = ContentSizeFitter.FitMode.MinSize;
        }
        return scroll;
    }
    
    public UIScrollView AddScrollView(UIElementBaseBehavior parent) {
        GameObject instance = GameObject.Instantiate(ManagerBehavior.Instance.prefabs[44]);
        UIScrollView view = instance.GetComponentInChildren<UIScrollView>();
        instance.transform.SetParent(parent.transform, false);
        return view;
    }
    
    public UIEmitterBehavior AddEmitter(UIElementBaseBehavior parent) {
        // Reuses the blank prefab from AddBlank and attaches the emitter component at runtime.
        GameObject instance = GameObject.Instantiate(ManagerBehavior.Instance.prefabs[53]);
        instance.transform.SetParent(parent.transform, false);
        return instance.AddComponent<UIEmitterBehavior>();
    }
    
    public UIFloatingIconBehavior AddFloatingIcon(ActorBehavior above) {
        GameObject instance = GameObject.Instantiate(ManagerBehavior.Instance.prefabs[19]);
        // World-anchored elements go under the in-world layer with worldPositionStays true, and
        // the following factories do the same.
        instance.transform.SetParent(ManagerBehavior.Instance.inWorld.transform, true);
        UIFloatingIconBehavior img = instance.GetComponent<UIFloatingIconBehavior>();
        img.SetBehavior(above);
        return img;
    }
    
    public UIPopupTriggerIconBehavior AddPopupTriggerIcon(ActorBehavior above) {
        GameObject instance = GameObject.Instantiate(ManagerBehavior.Instance.prefabs[43]);
        instance.transform.SetParent(ManagerBehavior.Instance.inWorld.transform, true);
        UIPopupTriggerIconBehavior img = instance.GetComponent<UIPopupTriggerIconBehavior>();
        img.SetBehavior(above);
        return img;
    }
    
    public UIHealthBarBehavior AddHealthBar(CharacterBehavior owner) {
        GameObject instance = GameObject.Instantiate(ManagerBehavior.Instance.prefabs[24]);
        instance.transform.SetParent(ManagerBehavior.Instance.inWorld.transform, true);
        UIHealthBarBehavior img = instance.GetComponent<UIHealthBarBehavior>();
        img.SetCharacter(owner);
        return img;
    }
    
    public UIWorldProgressBarBehavior AddWorldProgressbar(CharacterBehavior owner) {
        GameObject instance = GameObject.Instantiate(ManagerBehavior.Instance.prefabs[18]);
        instance.transform.SetParent(ManagerBehavior.Instance.inWorld.transform, true);
        UIWorldProgressBarBehavior bar = instance.GetComponent<UIWorldProgressBarBehavior>();
        bar.SetCharacter(owner);
        return bar;
    }
    
    public UIWorldText AddWorldText(ActorBehavior behavior, Vector3 offset) {
        GameObject instance = GameObject.Instantiate(ManagerBehavior.Instance.prefabs[33]);
        instance.transform.SetParent(ManagerBehavior.Instance.inWorld.transform, true);
        UIWorldText worldText = instance.GetComponent<UIWorldText>();
        worldText.SetBehavior(behavior);
        worldText.SetOffset(offset);
        return worldText;
    }
    
    public UIWorldText AddWorldText(Transform worldTransform, Vector3 offset) {
        GameObject instance = GameObject.Instantiate(ManagerBehavior.Instance.prefabs[33]);
        instance.transform.SetParent(ManagerBehavior.Instance.inWorld.transform, true);
        UIWorldText worldText = instance.GetComponent<UIWorldText>();
        worldText.SetWorldTransform(worldTransform);
        worldText.SetOffset(offset);
        return worldText;
    }
    
    public UIWorldText AddWorldText(Vector3 worldPos, Vector3 offset) {
        GameObject instance = GameObject.Instantiate(ManagerBehavior.Instance.prefabs[33]);
        instance.transform.SetParent(ManagerBehavior.Instance.inWorld.transform, true);
        UIWorldText worldText = instance.GetComponent<UIWorldText>();
        worldText.SetWorldPos(worldPos);
        worldText.SetOffset(offset);
        return worldText;
    }
    
    // WorldIconBehavior
    
    public T AddWorldIcon<T>(ActorBehavior behavior, Vector3 offset, Texture texture) where T:UIWorldIconBehavior {
        GameObject instance = GameObject.Instantiate(ManagerBehavior.Instance.prefabs[52]);
        instance.transform.SetParent(ManagerBehavior.Instance.inWorld.transform, true);
        
        // The concrete icon type T is added at runtime onto a shared prefab, and then bound to the
        // actor, offset and texture.
        T worldIcon = instance.AddComponent<T>();
        worldIcon.SetBehavior(behavior);
        worldIcon.SetOffset(offset);
        worldIcon.SetTexture(texture);
        return worldIcon;
    }
    
    public T AddWorldIcon<T>(Transform worldTransform, Vector3 offset, Texture texture) where T:UIWorldIconBehavior {
        GameObject instance = GameObject.Instantiate(ManagerBehavior.Instance.prefabs[52]);
        instance.transform.SetParent(ManagerBehavior.Instance.inWorld.transform, true);
        
        T worldIcon = instance.AddComponent<T>();
        worldIcon.SetWorldTransform(worldTransform);
        worldIcon.SetOffset(offset);
        worldIcon.SetTexture(texture);
        return worldIcon;
    }
    
    public UIWorldArrowBehavior AddWorldArrow(ActorBehavior behavior) {
        GameObject instance = GameObject.Instantiate(ManagerBehavior.Instance.prefabs[55]);
        instance.transform.SetParent(ManagerBehavior.Instance.inWorld.transform, true);
        UIWorldArrowBehavior worldArrow = instance.GetComponent<UIWorldArrowBehavior>();
        worldArrow.SetBehavior(behavior);
        // World arrows always use the asset manager's arrow texture.
        worldArrow.SetTexture(Manager<AssetManager>.Instance.arrowTexture);
        return worldArrow;
    }
    
    /* Highlights */
    
    public UIHighlightBehavior AddHighlight(string elementKey) {
        GameObject instance = GameObject.Instantiate(ManagerBehavior.Instance.prefabs[56]);
        // Highlights go directly under the canvas root rather than under the element they refer
        // to, which is named by elementKey.
        instance.transform.SetParent(ManagerBehavior.Instance.canvas.transform, true);
        UIHighlightBehavior highlight = instance.GetComponent<UIHighlightBehavior>();
        highlight.SetElementKey(elementKey);
        return highlight;
    }
    
    /* Updates */
    
    public UIUpdatesBehavior AddUpdates(string elementKey, int count = 0) {
        // The count defaults to 0; the badge is linked to its element only through elementKey.
        GameObject instance = GameObject.Instantiate(ManagerBehavior.Instance.prefabs[59]);
        instance.transform.SetParent(ManagerBehavior.Instance.canvas.transform, true);
        UIUpdatesBehavior highlight = instance.GetComponent<UIUpdatesBehavior>();
        highlight.SetElementKey(elementKey);
        highlight.SetCount(count);
        return highlight;
    }
    
    /* Utility */
    
    public static string ColorText(string text, Color color){
        // Builds a rich-text colour tag with RGB only, e.g. pure red gives
        // "<color=#FF0000>text</color>"; alpha is dropped.
        return "<color=#" + ColorUtility.ToHtmlStringRGB(color) + ">" + text  + "</color>";
    }

    /// <summary>
    /// Each tick first handles the delayed tooltip and then the outside-click dismissal of tracked
    /// popups.
    /// </summary>
    public override void Tick(float dt){
        base.Tick(dt);

        // Opens the tooltip once the pointer has stayed on one element for more than 0.25 s of
        // real time, with no popup already open.
        if(this.tooltipElement != null && this.tooltipPopup == null && Time.realtimeSinceStartup - this.tooltipHoverStart > 0.25f){
            // At the mouse, following it, and with manual destruction so that clicks in this Tick
            // do not close it.
            this.tooltipPopup = Manager<UIManager>.Instance.AddPopupWindow(true, true, true);
            this.tooltipElement.ShowTooltip(this.tooltipPopup);
            // If ShowTooltip added nothing to the popup, it is hidden instead of showing an empty
            // window; it stays assigned, so the tooltip is not rebuilt every frame.
            if(this.tooltipPopup.contents == null && this.tooltipPopup.transform.childCount == 0){
                this.tooltipPopup.gameObject.SetActive(false);
            }
        }
        
        // A left or right mouse press closes tracked popups from the top down.
        if(this.popupStack.Count > 0){
            if(Input.GetMouseButtonDown(0) || Input.GetMouseButtonDown(1)){
                // The walk stops at the first hovered popup, so it and everything below it stay
                // open; e.g. with [A, B, C] and B hovered, only C closes.
                for(int i = this.popupStack.Count - 1; i >= 0 && !this.popupStack[i].hovering; i--){
                    UIWindowBehavior window = this.popupStack[i];

                    // A popup listing ignoreCollapseClicks elements survives the click while any
                    // of those elements is hovered; the walk then continues to the popups below
                    // it.
                    if(window.ignoreCollapseClicks != null){
                        // Check any ignored windows
                        bool shouldIgnore = false;
                        foreach(UIElementBehavior behavior in window.ignoreCollapseClicks){
                            if(behavior.hovering){
                                shouldIgnore = true;
                                break;
                            }
                        }
                        
                        // Bail if any are hovering
                        if(shouldIgnore) continue;
                    }

                    // Removing by index is valid while walking downward, because lower indices do
                    // not shift.
                    this.popupStack.RemoveAt(i);
                    GameObject.Destroy(window.gameObject);
                }
            }
        }
    }

    /// <summary>
    /// Wraps the coloured short name in a link tag whose target is the character's id.
    /// </summary>
    public static string CharacterLink(Character character){
        return "<link=\"" + character.id + "\"><color=#" + ColorUtility.ToHtmlStringRGB(CharacterBehavior.GetCharacterColor(character)) + ">" + character.GetShortName() + "</color></link>";
    }
    /// <summary>
    /// Same coloured short name as CharacterLink but without the link tag.
    /// </summary>
    public static string CharacterWithColor(Character character){
        return "<color=#" + ColorUtility.ToHtmlStringRGB(CharacterBehavior.GetCharacterColor(character)) + ">" + character.GetShortName() + "</color>";
    }
}
