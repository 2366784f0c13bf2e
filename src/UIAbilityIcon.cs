/*
 * Shows one ability as a clickable icon made of a background, a cooldown bar, main and modifier
 * icons, a framed foreground and a cost label. SetAbility reads an ability, an optional target and
 * a hotkey, and feeds them through the fluent setters. Those setters record the hidden, passive,
 * usable, active and cooldown flags. UpdateIconColors derives every tint from those flags. The
 * clickable component is asked to re-evaluate whenever hidden, usable or hover state changes.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class UIAbilityIcon : UIElementBehavior, IClickableElement
{
    public UIClickableBehavior clickable;
    public Image background;
    public Image cooldown;
    public RawImage icon;
    public RawImage modifierIcon;
    public Image foreground;
    public UILabelBehavior costLabel;

    public bool passive {get; private set;}
    /// <summary>
    /// Defaults to usable, so a fresh icon is tinted as ready until SetUsable says otherwise.
    /// </summary>
    public bool usable {get; private set;} = true;
    /// <summary>
    /// A value of 1 counts as a finished cooldown, which selects the disabled tint rather than the
    /// recharging tint when the icon is unusable.
    /// </summary>
    public float cooldownProgress {get; private set;} = 1;
    public bool hidden {get; private set;}

    public bool abilityActive {get; private set;}

    protected override void Awake()
    {
        base.Awake();

        // Registers this icon as the element the clickable component works on.
        clickable.element = this;

        background.sprite = Manager<UIManager>.Instance.sharedAssets.buttonBackground;
        foreground.sprite = Manager<UIManager>.Instance.sharedAssets.container;
        foreground.color = Manager<UIManager>.Instance.sharedAssets.accentColor;
    }

    public UIAbilityIcon SetHidden (bool hidden)
    {
        this.hidden = hidden;

        background.gameObject.SetActive(!hidden);
        foreground.gameObject.SetActive(!hidden);
        // Passive abilities never show a cooldown bar, even when the icon is visible.
        cooldown.gameObject.SetActive(!passive && !hidden);
        icon.gameObject.SetActive(!hidden);
        modifierIcon.gameObject.SetActive(!hidden);
        clickable.EvaluateState();
        return this;
    }

    /// <summary>
    /// Checks run in priority order: active, then usable, then a full cooldown, then recharging.
    /// For example, usable false with progress 0.4 gives the recharging tint, while usable false
    /// with progress 1 gives the disabled tint.
    /// </summary>
    void UpdateIconColors()
    {
        if (abilityActive)
        {
            icon.color = ManagerBehavior.Instance.titleTextColor;
            modifierIcon.color = UnityEngine.Color.green;
            cooldown.color = AbilityUIAssets.Instance.cooldownSkillActiveColor;
        }
        else if (usable)
        {
            icon.color = Manager<UIManager>.Instance.sharedAssets.defaultColor;
            modifierIcon.color = Manager<UIManager>.Instance.sharedAssets.defaultColor;
            cooldown.color = AbilityUIAssets.Instance.cooldownSkillReadyColor;
        }
        else if (cooldownProgress >= 1)
        {
            icon.color = AbilityUIAssets.Instance.cooldownSkillDisabledColor;
            modifierIcon.color = AbilityUIAssets.Instance.cooldownSkillDisabledColor;
            cooldown.color = AbilityUIAssets.Instance.cooldownSkillDisabledColor;
        }
        else
        {
            icon.color = AbilityUIAssets.Instance.cooldownSkillRechargingColor;
            modifierIcon.color = AbilityUIAssets.Instance.cooldownSkillRechargingColor;
            cooldown.color = AbilityUIAssets.Instance.cooldownSkillRechargingColor;
        }
    }

    public UIAbilityIcon SetAbilityActive (bool abilityActive)
    {
        this.abilityActive = abilityActive;
        UpdateIconColors();
        return this;
    }

    public UIAbilityIcon SetPassive (bool passive)
    {
        this.passive = passive;
        // Recomputed here because visibility of the bar depends on both passive and hidden.
        cooldown.gameObject.SetActive(!passive && !hidden);
        
        UpdateIconColors();
        return this;
    }

    public UIAbilityIcon SetCost (string cost, Color color)
    {
        costLabel.SetText(cost)
            .SetFontColor (color);

        return this;
    }

    public override UIElementBehavior SetRaycastTarget(bool enabled)
    {
        // Only the background takes raycasts, so it alone decides whether the icon receives
        // pointer hits.
        background.raycastTarget = enabled;
        return this;
    }

    public UIAbilityIcon SetUsable (bool usable)
    {
        this.usable = usable;

        cooldown.gameObject.SetActive(!passive && !hidden);

        UpdateIconColors();

        // Runs after the tint update so the clickable sees the new usable flag.
        clickable.EvaluateState();

        return this;
    }

    public UIAbilityIcon SetCooldownProgress (float progress)
    {
        cooldownProgress = progress;
        // The bar height scales with progress over the background height less 2. With a 50-unit
        // background, progress 0.05 gives 2.4, which snaps to 0. Progress 0.1 gives 4.8, which is
        // raised to 8. Progress 0.5 gives 24.
        float height = (background.rectTransform.rect.height-2) * progress;

        // Heights under 4 are hidden entirely, and visible bars are at least 8, so a sliver is
        // never drawn.
        if (height < 4)
        {
            height = 0;
        }
        else
        {
            height = Mathf.Max(height, 8);
        }

        cooldown.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);

        UpdateIconColors();
        return this;
    }

    public UIAbilityIcon SetIconTexture(Texture texture)
    {
        // A null texture falls back to the blank texture so the icon is not left empty.
        icon.texture = texture != null ? texture : ManagerBehavior.Instance.BlankTexture;
        return this;
    }

    public UIAbilityIcon SetModifierTexture(Texture texture)
    {
        modifierIcon.texture = texture;
        return this;
    }

    protected override void SetHovering(bool hovering)
    {
        base.SetHovering(hovering);

        clickable.EvaluateState();
    }
    
    /// <summary>
    /// A null ability resets the icon to an inactive, unusable blank with no cost or hotkey.
    /// Otherwise the icon mirrors the ability's activation, and the hotkey is shown only when the
    /// ability can be used.
    /// </summary>
    public void SetAbility (Ability ability, Actor target = null, string hotKey = null)
    {
        if (ability == null)
        {
            SetActive(false);
            SetPassive(true);
            SetObject(null);
            SetIconTexture(ManagerBehavior.Instance.BlankTexture);
            SetModifierTexture(ManagerBehavior.Instance.BlankTexture);
            SetCost(null, UnityEngine.Color.clear);
            SetUsable(false);
            SetHotkey(null);
        }
        else
        {
            SetActive(true);
            // Passive status comes from the activation's type, not from a flag on the ability.
            SetPassive(ability.activation is PassiveAbilityActivation);
            SetIconTexture(ability.type.icon);
            SetObject(ability);
            SetAbilityActive(ability.active);
            SetModifierTexture(ability.type.modifierIcon != null ? ability.type.modifierIcon : ManagerBehavior.Instance.BlankTexture);
            SetCooldownProgress(ability.activation.CooldownProgress());
            SetCost(ability.activation.Cost(), ability.activation.CostColor());
            if (ability.activation is ActiveAbilityActivation)
            {
                bool usable = ability.activation.CanActivate();

                if (usable)
                {
                    // Only selected-target abilities check the target. It is checked only after
                    // CanActivate succeeds, and a null target is passed straight to TargetIsValid.
                    if (ability.type.targetType is SelectedAbilityTargetType sa)
                    {
                        usable = sa.TargetIsValid(target);
                    }
                }
                SetUsable (usable);
                SetHotkey(usable ? hotKey : null);
            }
            else
            {
                // Activations that are not active ones use CanActivate alone, with no target
                // check.
                if (ability.activation.CanActivate())
                {
                    SetUsable (true);
                    SetHotkey(hotKey);
                }
                else
                {
                    SetUsable(false);
                    SetHotkey(null);
                }
            }
        }
    }

    public override void LeftClick()
    {
        // Clicks on a hidden or unusable icon are ignored entirely. Otherwise the clickable's
        // click runs before the base handlers.
        if (!hidden && usable)
        {
            clickable.Clicked();
            base.LeftClick();
        }
    }
    
    public Color StateToColor(ClickableState state)
    {
        // Hover and click give white, hidden gives clear, and every other state, including
        // Disabled, gives the accent color.
        switch (state)
        {
            case ClickableState.Activated:
                return Manager<UIManager>.Instance.sharedAssets.accentColor;
            case ClickableState.Clicked:
                return Color.white;
            case ClickableState.Disabled:
                return Manager<UIManager>.Instance.sharedAssets.accentColor;
            case ClickableState.Hidden:
                return Color.clear;
            case ClickableState.Hovered:
                return Color.white;
            default:
                return Manager<UIManager>.Instance.sharedAssets.accentColor;
        }
    }

    public UIElementBehavior SetState (ClickableState state)
    {
        // Only the frame sprite changes with state: the disabled container for Disabled, and the
        // normal container for everything else.
        if (state == ClickableState.Disabled)
        {
            foreground.sprite = Manager<UIManager>.Instance.sharedAssets.containerDisabled;
        }
        else
        {
            foreground.sprite = Manager<UIManager>.Instance.sharedAssets.container;
        }
        return this;
    }

    public UIElementBehavior SetScale (Vector3 scale)
    {
        transform.localScale = scale;
        return this;
    }

    public UIElementBehavior SetColor (Color color)
    {
        foreground.color = color;
        return this;
    }

    public bool IsActivated()
    {
        // Returns false in every case.
        return false;
    }

    public bool IsHovering()
    {
        return hovering;
    }

    public bool IsUsable()
    {
        return usable;
    }

    public bool IsHidden()
    {
        return hidden;
    }
}
