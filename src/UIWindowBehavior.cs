/*
 * A window panel that fades itself and its child elements, keeps a tint separate from its alpha
 * scale, and can hold one contents component. Each frame it positions itself: it follows the mouse
 * if asked to, otherwise it tracks a world transform given to FollowParent. Popup windows take
 * their sort key from their index in the UIManager popup stack, and they leave that stack when
 * disabled. Close goes through the owning scene if one is set and otherwise destroys the
 * GameObject; destruction runs onClose unless the game is quitting.
 */
using System.Collections.Generic;
using UnityEngine;

public class UIWindowBehavior : UILayoutBehavior {
    /// <summary>
    /// Unscaled tint. SetAlphaScale multiplies this by the alpha scale. It stays default(Color),
    /// which is fully transparent, until SetColor is called.
    /// </summary>
    private Color color;

    public bool blockWorldClick { get; private set; } = true;
    public bool isPopup = false;
    public WindowCallback onClose = null;

    public Transform parent { get; private set; }
    public Vector3 offset { get; private set; }

    /// <summary>
    /// Moves the window under the in-world root and keeps its current on-screen spot. Later frames
    /// rebuild the window's position from parent plus offset.
    /// </summary>
    public void FollowParent(Transform parent) {
        transform.SetParent(ManagerBehavior.Instance.inWorld.transform, true);

        this.parent = parent;

        // The RectTransform position is used as a screen point. The camera ray through it is
        // intersected with the parent's depth by projecting the parent onto the ray, and the
        // offset is measured from the parent to that point. Update then maps parent+offset back to
        // the screen, so the window stays where it was relative to the parent as the camera moves.
        var pos = GetComponent<RectTransform>().position;
        var ray = CameraController.Instance.camera.ScreenPointToRay(pos);
        var diff = parent.position - ray.origin;
        var proj = ray.origin + Vector3.Project(diff, ray.direction);
        offset = proj - parent.transform.position;
    }

    public UIAnimationController anims { get; private set; }
    public UnityEngine.UI.Image image { get; private set; }
    public UIWindowContents contents { get; private set; }
    public bool followMouse { get; private set; }
    public Vector3 mouseOffset;
    public UIWindowScene scene { get; private set; }
    public void SetScene(UIWindowScene scene) { this.scene = scene; }
    public UIWindowBehavior SetBlockWorldClick(bool blockWorldClick) { this.blockWorldClick = blockWorldClick; return this; }
    public bool escapeCloses { get; private set; }
    public void SetEscapeCloses(bool escapeCloses) { this.escapeCloses = escapeCloses; }
    public List<UIElementBehavior> ignoreCollapseClicks { get; private set; }
    public void AddIgnoreCollapseClick(UIElementBehavior element) {
        if (ignoreCollapseClicks == null) { ignoreCollapseClicks = new List<UIElementBehavior>(); }
        ignoreCollapseClicks.Add(element);
    }

    /// <summary>
    /// Starts the window's own fade and each child element's fade at anims.End(), so they queue
    /// after any animation already scheduled. Each child is set to the start value at once so it
    /// does not flash before its animation begins.
    /// </summary>
    private void FadeTo(float over, float from, float to) {
        UIElementBehavior[] elements = GetComponentsInChildren<UIElementBehavior>();
        using (anims.Batch()) {
            anims.AnimateFloat(anims.End(), anims.End() + over, SetAlphaScale, from, to, EasingFunction.Ease.EaseInOutCubic);
            foreach (var element in elements) {
                element.SetAlphaScale(from);
                anims.AnimateFloat(anims.End(), anims.End() + over, element.SetAlphaScale, from, to, EasingFunction.Ease.EaseInOutCubic);
            }
        }
    }

    public bool IsFaded() {
        return image.color.a == 0f;
    }

    /// <summary>
    /// Does nothing and returns false while any animation is pending, so fades never overlap.
    /// Otherwise it queues a 0 to 1 fade.
    /// </summary>
    public bool FadeIn(float over = 0.25f) {
        if (anims.hasAnimations) { return false; }
        FadeTo(over, 0f, 1f);
        return true;
    }

    public bool FadeOut(float over = 0.25f) {
        if (anims.hasAnimations) { return false; }
        FadeTo(over, 1f, 0f);
        return true;
    }

    public void SetFade(float fade) {
        UIElementBehavior[] elements = GetComponentsInChildren<UIElementBehavior>();
        foreach (var element in elements) {
            element.SetAlphaScale(fade);
        }
    }

    /// <summary>
    /// Set from the base key in Awake. SetSortKey or, for popups, the popup stack index can
    /// override it later.
    /// </summary>
    float sortKey;

    protected override void Awake() {
        base.Awake();

        sortKey = base.GetSortKey();

        anims = GetComponent<UIAnimationController>();
        image = GetComponent<UnityEngine.UI.Image>();
        // With no shared window sprite, SetSprite disables the image, which leaves the panel
        // without a background.
        SetSprite(Manager<UIManager>.Instance.sharedAssets != null ? Manager<UIManager>.Instance.sharedAssets.window : null);
    }

    /// <summary>
    /// Treats the position as the window's top-left corner. x is kept at or left of the screen
    /// width minus the scaled width minus 5, and y at or above the scaled height plus 5. For
    /// example, with a 1920 screen, width 400 and UIScale 1.5, x is capped at 1315. The left and
    /// top edges are not clamped.
    /// </summary>
    public void EnsureOnScreen() {
        var rTransform = GetComponent<RectTransform>();
        var pos = rTransform.position;
        pos.x = Mathf.Min(pos.x, Screen.width - rTransform.sizeDelta.x * Manager<SettingsManager>.Instance.GetGlobalFloatValue("Oct.Settings.Global.Graphics.UIScale") - 5);
        pos.y = Mathf.Max(pos.y, rTransform.sizeDelta.y * Manager<SettingsManager>.Instance.GetGlobalFloatValue("Oct.Settings.Global.Graphics.UIScale") + 5);
        rTransform.position = pos;
    }

    private void OnRectTransformDimensionsChange() {
        if (isPopup) {
            EnsureOnScreen();
        }
    }

    /// <summary>
    /// Removing the window from the popup stack here keeps the stack indices, which popups use as
    /// sort keys, limited to active windows.
    /// </summary>
    protected override void OnDisable() {
        Manager<UIManager>.Instance.popupStack.Remove(this);

        base.OnDisable();
    }

    protected override void OnDestroy() {
        if (!ManagerBehavior.Instance.quitting && onClose != null) { onClose(); }
        base.OnDestroy();
    }

    public override bool BlockWorldClick() {
        if (base.BlockWorldClick()) { return true; }
        return blockWorldClick;
    }

    public UIWindowBehavior SetSprite(Sprite sprite) {
        image.sprite = sprite;
        image.enabled = sprite != null;
        return this;
    }

    /// <summary>
    /// Stores the unscaled color so later SetAlphaScale calls scale from it and not from an
    /// already-faded color.
    /// </summary>
    public UIWindowBehavior SetColor(Color color) {
        this.color = color;
        image.color = OctoberUtils.ScaleAlpha(color, alphaScale);
        return this;
    }

    public override UIElementBehavior SetAlphaScale(float alpha) {
        base.SetAlphaScale(alpha);
        image.color = OctoberUtils.ScaleAlpha(color, alpha);
        return this;
    }

    public override UIElementBehavior SetRaycastTarget(bool enabled) {
        image.raycastTarget = enabled;
        return this;
    }

    public T InstanceContents<T>() where T : UIWindowContents {
        T content = (T)gameObject.AddComponent(typeof(T));
        contents = content;
        return content;
    }

    public UIWindowContents InstanceContents(System.Type type) {
        contents = (UIWindowContents)gameObject.AddComponent(type);
        return contents;
    }

    /// <summary>
    /// Without an explicit offset, the window sits 10 px right of the cursor and 10 px below it,
    /// since screen y grows upward.
    /// </summary>
    public UIWindowBehavior SetFollowMouse(bool followMouse, Vector3? mouseOffset = null) {
        this.followMouse = followMouse;
        if (mouseOffset != null) {
            this.mouseOffset = (Vector3)mouseOffset;
        } else {
            this.mouseOffset = new Vector3(10f, -10f);
        }
        return this;
    }

    /// <summary>
    /// A scene-owned window is closed through its scene; only a window without a scene destroys its
    /// own GameObject.
    /// </summary>
    public void Close() {
        if (scene != null) {
            scene.Close();
        } else {
            Destroy(gameObject);
        }
    }

    public void RefreshContents() {
        if (contents != null) { contents.Refresh(); }
    }

    public void SetSortKey(float sortKey) {
        this.sortKey = sortKey;
    }

    public override float GetSortKey() {
        return sortKey;
    }

    public void Update() {
        if (isPopup) {
            // Later entries in the popup stack get larger keys. A popup missing from the stack
            // gets -1.
            sortKey = Manager<UIManager>.Instance.popupStack.IndexOf(this);
        }

        // Mouse following takes precedence over a parent set with FollowParent.
        if (followMouse) {
            GetComponent<RectTransform>().position = Input.mousePosition + mouseOffset;
            EnsureOnScreen();
        } else {
            if (parent != null) {
                GetComponent<RectTransform>().position = CameraController.Instance.camera.WorldToScreenPoint(parent.transform.position + offset);
            }
        }
    }
}
