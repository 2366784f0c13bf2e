/*
 * A text element drawn as a button image whose look follows the state chosen by a linked clickable
 * component. Changes to the hidden, usable, activated, hover or raycast flags call
 * clickable.EvaluateState. That call picks a state and calls back into StateToColor, SetState,
 * SetColor and SetScale here, usually through short animations. Clicks are forwarded only while
 * the button is visible and usable, and the button is marked clicked before the base handler runs.
 * Builder-style setters return the instance so calls can be chained.
 */
using UnityEngine;
using UnityEngine.UI;

public class UIButtonBehavior : UITextBehavior, IClickableElement
{
    public UIClickableBehavior clickable;
    public Image buttonImage;
    /// <summary>
    /// Optional per-state sprites; SetState swaps sprites only when the inactive one is set.
    /// </summary>
    public Sprite inactiveSprite { get; private set; }
    public Sprite hoverSprite { get; private set; }
    public Sprite activeSprite { get; private set; }
    public UIButtonBehavior SetStateSprites(Sprite inactiveSprite, Sprite hoverSprite, Sprite activeSprite)
    {
        this.inactiveSprite = inactiveSprite;
        this.hoverSprite = hoverSprite;
        this.activeSprite = activeSprite;
        return this;
    }

    public bool usable { get; private set; } = true;
    public bool hidden { get; private set; } = false;
    public bool activated { get; private set; } = false;
    /// <summary>
    /// When set, the text keeps this color instead of following the button's state color.
    /// </summary>
    public Color? overrideFontColor { get; private set; } = null;
    public UIButtonBehavior SetOverrideFontColor(Color? color)
    {
        this.overrideFontColor = color;
        if (color != null)
        {
            SetFontColor(color.Value);
        }
        else
        {
            // Clearing the override returns the text to the image's current color, which already
            // carries the alpha scale.
            SetFontColor(buttonImage.color);
        }
        return this;
    }
    public UIButtonBehavior SetUpdatesOffset(Vector2 updatesOffset)
    {
        this.updatesOffset = updatesOffset;
        return this;
    }
    /// <summary>
    /// Offset added to the corner computed in GetUpdatesAnchor.
    /// </summary>
    public Vector2 updatesOffset { get; private set; } = new Vector2(-6f, -6f);

    protected override void Awake()
    {
        base.Awake();
        // Links the clickable component back to this button, so its state evaluation reads this
        // button's flags and applies colors here.
        this.clickable.element = this;
        this.buttonImage.sprite = Manager<UIManager>.Instance.sharedAssets.button;
        SetColor(StateToColor(ClickableState.Idle));
    }

    /// <summary>
    /// Idle falls to the default branch. Disabled is white lerped a third of the way toward black,
    /// about 0.67 grey, at alpha 0.33. Hidden is fully transparent, so a hidden button fades out
    /// through its color.
    /// </summary>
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
    /// Only swaps sprites; the clickable component applies color and scale separately. Hidden,
    /// Disabled and Idle share the inactive sprite, while Clicked and Activated share the active
    /// one.
    /// </summary>
    public UIElementBehavior SetState(ClickableState state)
    {
        if (this.inactiveSprite != null)
        {
            switch (state)
            {
                case ClickableState.Hidden:
                case ClickableState.Disabled:
                case ClickableState.Idle:
                    SetButton(this.inactiveSprite);
                    break;
                case ClickableState.Hovered:
                    SetButton(this.hoverSprite);
                    break;
                case ClickableState.Clicked:
                case ClickableState.Activated:
                    SetButton(this.activeSprite);
                    break;
            }
        }
        return this;
    }
    /// <summary>
    /// Virtual so subclasses can add layers. The image alpha is multiplied by the element's alpha
    /// scale, and the text follows unless an override color is set.
    /// </summary>
    public virtual UIElementBehavior SetColor(Color color)
    {
        this.buttonImage.color = color.ScaleAlpha(this.alphaScale);
        if (this.textMesh != null)
        {
            if (overrideFontColor == null)
            {
                SetFontColor(color);
            }
        }
        return this;
    }
    public UIButtonBehavior SetButton(Sprite sprite)
    {
        this.buttonImage.sprite = sprite;
        return this;
    }
    /// <summary>
    /// Uses the current sprite's pixel rect; for example, a 64 by 32 sprite at scale 2 gives a 128
    /// by 64 button.
    /// </summary>
    public UIButtonBehavior SizeButtonToTexture(float scale = 1f)
    {
        SetWidth(this.buttonImage.sprite.rect.width * scale);
        SetHeight(this.buttonImage.sprite.rect.height * scale);
        return this;
    }
    public UIElementBehavior SetScale(Vector3 scale)
    {
        this.transform.localScale = scale;
        return this;
    }
    /// <summary>
    /// Turns off raycasts as well as the text, so a hidden button cannot be hovered or clicked,
    /// then lets the clickable component move to the Hidden state.
    /// </summary>
    public virtual UIButtonBehavior SetHidden(bool hidden)
    {
        this.hidden = hidden;
        if (this.textMesh != null) { this.textMesh.gameObject.SetActive(!hidden); }
        this.buttonImage.raycastTarget = (!hidden);
        this.clickable.EvaluateState();
        return this;
    }
    public UIButtonBehavior SetActivated(bool activated)
    {
        this.activated = activated;
        this.clickable.EvaluateState();
        return this;
    }
    public UIButtonBehavior SetUsable(bool usable)
    {
        this.usable = usable;
        this.clickable.EvaluateState();
        return this;
    }
    public override UIElementBehavior SetRaycastTarget(bool enabled)
    {
        base.SetRaycastTarget(enabled);
        this.buttonImage.raycastTarget = enabled;
        this.clickable.EvaluateState();
        return this;
    }
    protected override void SetHovering(bool hovering)
    {
        base.SetHovering(hovering);
        this.clickable.EvaluateState();
    }

    /// <summary>
    /// Adds a centered HorizontalLayoutGroup with 6 pixels of padding on each side, only if none
    /// exists, so repeated calls do not stack groups.
    /// </summary>
    public override UIElementBehavior SizeWidthToContent()
    {
        base.SizeWidthToContent();
        if (this.GetComponent<HorizontalLayoutGroup>() == null)
        {
            var layoutGroup = this.gameObject.AddComponent<HorizontalLayoutGroup>();
            layoutGroup.childAlignment = TextAnchor.MiddleCenter;
            layoutGroup.padding = new RectOffset(6, 6, 6, 6);
        }
        return this;
    }
    /// <summary>
    /// Uses the same layout group as the width case; whichever sizing call comes first creates it.
    /// </summary>
    public override UIElementBehavior SizeHeightToContent()
    {
        base.SizeHeightToContent();
        if (this.GetComponent<HorizontalLayoutGroup>() == null)
        {
            var layoutGroup = this.gameObject.AddComponent<HorizontalLayoutGroup>();
            layoutGroup.childAlignment = TextAnchor.MiddleCenter;
            layoutGroup.padding = new RectOffset(6, 6, 6, 6);
        }
        return this;
    }

    /// <summary>
    /// Ignored while hidden or unusable. Clicked plays the click sound and moves to the Clicked
    /// state before the base handler runs.
    /// </summary>
    public override void LeftClick()
    {
        if (!this.hidden && this.usable)
        {
            this.clickable.Clicked();
            base.LeftClick();
        }
    }

    public override void MiddleClick()
    {
        if (!this.hidden && this.usable)
        {
            this.clickable.Clicked();
            base.MiddleClick();
        }
    }

    public override void RightClick()
    {
        if (!this.hidden && this.usable)
        {
            this.clickable.Clicked();
            base.RightClick();
        }
    }

    /// <summary>
    /// While animations are pending, the color is left to them, since each animated SetColor call
    /// already applies the new alpha scale. Otherwise the state color is reapplied now.
    /// </summary>
    public override UIElementBehavior SetAlphaScale(float alpha)
    {
        base.SetAlphaScale(alpha);
        if (!this.clickable.anims.hasAnimations)
        {
            SetColor(StateToColor(this.clickable.state));
        }
        return this;
    }
    /// <summary>
    /// Uses the right edge and the edge at -yMin, shifted by updatesOffset. For a 100 by 40 rect
    /// with a centered pivot and the default offset, the result is the position plus (44, 14).
    /// </summary>
    public override Vector3 GetUpdatesAnchor()
    {
        RectTransform rectTransform = this.transform as RectTransform;
        return new Vector3(rectTransform.position.x + rectTransform.rect.xMax + this.updatesOffset.x, rectTransform.position.y - rectTransform.rect.yMin + this.updatesOffset.y);
    }

    /// <summary>
    /// These four answer the clickable component's queries when it picks a state.
    /// </summary>
    public bool IsActivated() { return this.activated; }
    public bool IsHovering() { return this.hovering; }
    public bool IsUsable() { return this.usable; }
    public bool IsHidden() { return this.hidden; }
}
