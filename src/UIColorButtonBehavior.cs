/*
 * A button whose image is a border drawn over a separate background image that carries its own
 * color.
 */
using UnityEngine;
using UnityEngine.UI;

public class UIColorButtonBehavior : UIButtonBehavior
{
    
    public Image background;

    protected override void Awake()
    {
        base.Awake();
        this.buttonImage.sprite = Manager<UIManager>.Instance.sharedAssets.buttonBorder;
        this.background.sprite = Manager<UIManager>.Instance.sharedAssets.colorButton;
    }
    public override UIButtonBehavior SetHidden(bool hidden)
    {
        base.SetHidden(hidden);
        this.background.enabled = !hidden;
        return this;
    }
    public override UIElementBehavior SetColor(Color color)
    {
        base.SetColor(color);
        // Keeps the background's own color but copies the alpha of the color as passed, not scaled
        // by the alpha scale, so the background fades with state changes.
        this.background.color = this.background.color.WithAlpha(color.a);
        return this;
    }
    public UIColorButtonBehavior SetBackgroundColor(Color color)
    {
        // Changes only the background's hue; its current alpha is kept.
        this.background.color = color.WithAlpha(this.background.color.a);
        return this;
    }
}
