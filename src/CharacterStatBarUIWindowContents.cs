/*
 * Builds and drives a horizontal stat bar: a background sprite, a fill sprite sized to value over
 * maxValue, a stretched overlay sprite and a centered label. Callers chain setters that return the
 * same instance. Most setters only store state or restyle one element, so the bar changes on the
 * next Refresh, while SetWidth refreshes at once. Awake must run first, since the styling setters
 * use the sprites and label it creates.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using UnityEngine.Rendering.PostProcessing;
using Shapes;
using System.Linq;
using System.Reflection.Emit;

public class CharacterStatBarUIWindowContents : UIWindowContents {
    public UISpriteBehavior background {
        get;
        private set;
    }
    public UISpriteBehavior foreground {
        get;
        private set;
    }
    private UISpriteBehavior fill;
    private UILabelBehavior label;
    private Character character;
    private float value;
    private float maxValue;
    private bool showWhenFull = true;
    private bool hidden;
    public CharacterStatBarUIWindowContents SetCharacter(Character character) {
        this.character = character;
        return this;
    }
    public CharacterStatBarUIWindowContents SetShowWhenFull(bool showWhenFull) {
        this.showWhenFull = showWhenFull;
        return this;
    }
    public CharacterStatBarUIWindowContents SetValue(float value) {
        this.value = value;
        return this;
    }
    public CharacterStatBarUIWindowContents SetMaxValue(float maxValue) {
        this.maxValue = maxValue;
        return this;
    }
    public CharacterStatBarUIWindowContents SetHidden(bool hidden) {
        this.hidden = hidden;
        return this;
    }
    public CharacterStatBarUIWindowContents SetTooltipProvider(UIElementBehaviorTooltipProvider provider) {
        window.SetTooltipProvider(provider);
        return this;
    }
    public CharacterStatBarUIWindowContents SetColor(Color color) {
        fill.SetColor(color);

        return this;
    }
    public CharacterStatBarUIWindowContents SetFontColor(Color color) {
        label.SetFontColor(color);

        return this;
    }
    public CharacterStatBarUIWindowContents SetWidth(float width) {
        background.SetWidth(width);
        // Refresh is needed because the fill width depends on the background width; SetHeight
        // needs none, as it sets the fill height directly.
        Refresh();
        return this;
    }
    public CharacterStatBarUIWindowContents SetHeight(float height) {
        background.SetHeight(height);
        fill.SetHeight(height);
        return this;
    }
    public CharacterStatBarUIWindowContents SetText(string text) {
        label.SetText(text);

        return this;
    }
    protected override void Awake() {
        base.Awake();

        window.SetColor(Color.clear).SetPadding(new RectOffset()).SetRaycastTarget(false);

        UILayoutBehavior layout = Manager<UIManager>.Instance.AddHorizontalGroup(window).SetSpacing(1).SetChildAlignment(TextAnchor.MiddleCenter);

        background = (UISpriteBehavior)Manager<UIManager>.Instance.AddSprite(layout, PortraitUIAssets.Instance.statBarBackground).SetWidth(64).SetHeight(10);

        // Anchor and pivot sit at the left middle, so changing the fill width grows it rightward
        // from the background's left edge.
        fill = (UISpriteBehavior)Manager<UIManager>.Instance.AddSprite(background, PortraitUIAssets.Instance.statBar)
            .SetAnchoredPositionWithAnchors(new Vector3(0, 0, 0), new Vector2(0, 0.5f), new Vector2(0, 0.5f))
            .SetPivot(new Vector2(0, 0.5f))
            .SetWidth(25).SetHeight(10);
        // Added after the fill, so it draws above it; the label, added last, draws above both.
        foreground = (UISpriteBehavior)Manager<UIManager>.Instance.AddSprite(background, ManagerBehavior.Instance.BlankSprite).Stretch();

        label = (UILabelBehavior)Manager<UIManager>.Instance.AddLabel(background, null, false).SetFont(ManagerBehavior.Instance.texturina).SetMaterial(ManagerBehavior.Instance.texturinaSemiBold).SetFontStyle(FontStyles.SmallCaps).SetAlignment(TextAlignmentOptions.Center).Stretch();
    }
    public override void Refresh() {
        base.Refresh();
        if(!hidden) {
            {
                // Example: background 64 wide, value 30, maxValue 120 gives 64 × 0.25 = 16 pixels.
                int fillWidth = Mathf.RoundToInt(background.GetWidth() * (value / maxValue));

                // Any positive fill is at least 6 pixels wide, so a width of 2 shows as 6, while
                // zero or negative widths hide the fill.
                fill.SetWidth(fillWidth > 0 ? Mathf.Max(fillWidth, 6) : 0);
                // With showWhenFull false, the bar hides once value reaches maxValue.
                window.SetActive(showWhenFull || value < maxValue);
            }
        }
        else {
            // hidden overrides showWhenFull and the value check.
            window.SetActive(false);
        }
    }
}
