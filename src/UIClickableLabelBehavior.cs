/*
 * A text label that uses the same clickable state machine as a button but shows its state through
 * text color and scale alone. It is always usable and never hidden, so its state only moves
 * between clicked, activated, hovered and idle, and its left clicks are always forwarded.
 */
using UnityEngine;

public class UIClickableLabelBehavior : UITextBehavior, IClickableElement
{
    public UIClickableBehavior clickable;
    public bool activated { get; private set; } = false;
    
    protected override void Awake()
    {
        base.Awake();
        // Lets the clickable component read this label's flags and apply its colors.
        this.clickable.element = this;
        SetColor(StateToColor(ClickableState.Idle));
    }

    public UIClickableLabelBehavior SetActivated(bool activated)
    {
        this.activated = activated;
        this.clickable.EvaluateState();
        return this;
    }

    public override UIElementBehavior SetRaycastTarget(bool enabled)
    {
        base.SetRaycastTarget(enabled);
        this.clickable.EvaluateState();
        return this;
    }
    protected override void SetHovering(bool hovering)
    {
        base.SetHovering(hovering);
        this.clickable.EvaluateState();
    }

    public override void LeftClick()
    {
        this.clickable.Clicked();
        base.LeftClick();
    }

    public Color StateToColor(ClickableState state)
    {
        switch (state)
        {
            case ClickableState.Activated:
                return Manager<UIManager>.Instance.sharedAssets.highlightColor;
            case ClickableState.Clicked:
                return Manager<UIManager>.Instance.sharedAssets.highlightColor;
            case ClickableState.Disabled:
                return Color.Lerp(Color.white, Color.black, 0.33f).WithAlpha(0.33f);
            case ClickableState.Hidden:
                return Color.clear;
            case ClickableState.Hovered:
                return Color.white;
            default:
                return Manager<UIManager>.Instance.sharedAssets.accentColor.WithAlpha(0.875f);
        }
    }
    /// <summary>
    /// Has no sprites to swap; color and scale arrive through SetColor and SetScale.
    /// </summary>
    public UIElementBehavior SetState(ClickableState state)
    {
        return this;
    }
    public virtual UIElementBehavior SetColor(Color color)
    {
        this.SetFontColor(color);
        return this;
    }
    public UIElementBehavior SetScale(Vector3 scale)
    {
        this.transform.localScale = scale;
        return this;
    }

    public bool IsActivated() { return this.activated; }
    public bool IsHovering() { return this.hovering; }
    /// <summary>
    /// Because IsUsable is true, StateToSizeDelta scales labels on hover and click too.
    /// </summary>
    public bool IsUsable() { return true; }
    public bool IsHidden() { return false; }
}
