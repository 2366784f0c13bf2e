/*
 * Builds a small tray of buttons aligned to the upper right of its window: a visibility-menu
 * button, a full/layered view toggle and a layer-number button. The buttons are kept in step with
 * PropManager and CameraManager state. TrayUIAssets supplies their icon textures, fetched from
 * UIManager under the "Oct.UI.Tray" key and cached in a static field. Start creates the controls
 * and registers FlowManager gates that show or hide the visibility button and the layer group.
 * Refresh later swaps the layered icon, shows the layer button only in layered mode and writes the
 * current layer number, while the tooltip methods build their text from current state when asked.
 */
using System;
using UnityEngine;

public class TrayUIAssets : UIAssets
{
    public Texture2D visibilityIcon;

    public Texture2D fullIcon;
    public Texture2D layeredIcon;

    private static TrayUIAssets instance;
    public static TrayUIAssets Instance
    {
        get
        {
            // Lazy lookup on first access; if GetAssets returns something that is not a
            // TrayUIAssets, the as-cast gives null and the lookup is retried on the next access.
            if (TrayUIAssets.instance == null)
            {
                TrayUIAssets.instance = Manager<UIManager>.Instance.GetAssets("Oct.UI.Tray") as TrayUIAssets;
            }
            return TrayUIAssets.instance;
        }
    }

    public TrayUIAssets(OctDatGlobalInitializer initializer) : base(initializer)
    {
    }
}

public class UITrayWindowContents : UIWindowContents
{
    public UIIconButtonBehavior kingdoms;

    public UIIconButtonBehavior visibility;

    public UIIconButtonBehavior layered;

    public UIButtonBehavior layer;

    public void VisibilityTooltip(UIWindowBehavior popup)
    {
        TextTooltipWindowContents.InstanceTooltip(popup, "Visibility");
    }

    public void LayeredTooltip(UIWindowBehavior popup)
    {
        // Names the current mode and then appends the key bound to the layered toggle; in layered
        // mode with a binding named "X" the text is "Layered" then "X Toggle" on a second line.
        string text = (!Manager<PropManager>.Instance.layered) ? "Full" : "Layered";
        text = text + "\n" + Manager<InputManager>.Instance.GetBoundKeyName("Oct.Settings.Global.Controls.Layers.Layered") + " Toggle";
        TextTooltipWindowContents.InstanceTooltip(popup, text);
    }

    public void LayerTooltip(UIWindowBehavior popup)
    {
        // The click hints match the handlers wired in Start: a left click runs UpLevel and a right
        // click runs DownLevel.
        string text = "Layer: " + Manager<PropManager>.Instance.layer;
        text += "\n[L Click] Up";
        text += "\n[R Click] Down";
        text = text + "\n" + Manager<InputManager>.Instance.GetBoundKeyName("Oct.Settings.Global.Controls.Layers.Navigate") + " Navigate";
        TextTooltipWindowContents.InstanceTooltip(popup, text);
    }

    protected override void Start()
    {
        base.Start();

        window.SetSprite(ManagerBehavior.Instance.BlankSprite);
        window.SetChildAlignment(TextAnchor.UpperRight);
        window.SetPadding(new RectOffset(18, 18, 18, 18));
        window.SetSpacing(4f);

        // The visibility button only opens PropManager's visibility menu; it also gets a global
        // key so it can be found by name.
        this.visibility = (UIIconButtonBehavior)Manager<UIManager>.Instance.AddIconButton(this.window, new Action(Manager<PropManager>.Instance.ToggleVisibilityMenu));
        this.visibility.SetIcon(TrayUIAssets.Instance.visibilityIcon);
        this.visibility.SetButton(Manager<UIManager>.Instance.sharedAssets.thickButton);
        this.visibility.SetWidth(52f);
        this.visibility.SetHeight(34f);
        this.visibility.SetTooltipProvider(new UIElementBehaviorTooltipProvider(this.VisibilityTooltip));
        this.visibility.SetGlobalKey("Oct.UI.Visibility");

        // Both this gate and Refresh call SetActive on the visibility button, so whichever runs
        // last decides whether it shows.
        Manager<FlowManager>.Instance.AddGate("Oct.Flow.Visibility", delegate (bool visible)
        {
            this.visibility.SetActive(visible);
        });

        // The layered toggle and the layer button share this group, so the "Oct.Flow.Layers" gate
        // hides or shows both together.
        UILayoutBehavior horiz = Manager<UIManager>.Instance.AddHorizontalGroup(this.window);

        this.layered = (UIIconButtonBehavior)Manager<UIManager>.Instance.AddIconButton(horiz, delegate ()
                {
                    Manager<PropManager>.Instance.ToggleLayered(true);
                });
        // Starts with the full icon; Refresh replaces it with the layered icon when PropManager is
        // in layered mode.
        this.layered.SetIcon(TrayUIAssets.Instance.fullIcon);
        this.layered.SetButton(Manager<UIManager>.Instance.sharedAssets.thickButton);
        this.layered.SetWidth(52f);
        this.layered.SetHeight(34f);
        this.layered.SetTooltipProvider(new UIElementBehaviorTooltipProvider(this.LayeredTooltip));

        // The label "1" and the hidden state last only until Refresh writes PropManager.layer and
        // shows the button in layered mode.
        this.layer = (UIButtonBehavior)Manager<UIManager>.Instance.AddButton(horiz, "1", Manager<PropManager>.Instance.UpLevel);
        this.layer.SetButton(Manager<UIManager>.Instance.sharedAssets.thickButton);
        this.layer.SetWidth(34f);
        this.layer.SetHeight(34f);
        this.layer.AddRightClickHandler(Manager<PropManager>.Instance.DownLevel);
        this.layer.SetActive(false);
        this.layer.SetTooltipProvider(new UIElementBehaviorTooltipProvider(this.LayerTooltip));

        Manager<FlowManager>.Instance.AddGate("Oct.Flow.Layers", delegate (bool value)
        {
            horiz.SetActive(value);
        });
    }

    public override void Refresh()
    {
        base.Refresh();

        // Refresh can run before Start has created the buttons; Start assigns visibility first, so
        // a null value means nothing has been built yet.
        if (this.window.isActiveAndEnabled && this.visibility != null)
        {
            // Shown when the camera has no third-person target, or when it has one but the
            // third-person cursor is on.
            this.visibility.SetActive(
                Manager<CameraManager>.Instance.thirdPersonTarget == null ||
                Manager<CameraManager>.Instance.thirdPersonCursor
            );
            this.layered.SetIcon(Manager<PropManager>.Instance.layered ? TrayUIAssets.Instance.layeredIcon : TrayUIAssets.Instance.fullIcon);
            this.layer.SetActive(Manager<PropManager>.Instance.layered);
            this.layer.SetText(Manager<PropManager>.Instance.layer.ToString());
        }
    }
}
