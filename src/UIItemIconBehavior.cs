/*
 * Shows an item or a belonging facet as an icon, with an upper text line, a lower value line, a
 * slot line and a drop shadow, and builds a tooltip for whichever is set. SetItem and SetBelonging
 * each store their object, turn tooltips on only when it is non-null, and reset the tooltip if
 * this icon is the one being hovered. The stats flag decides whether the text lines are filled.
 * Turning the text lines on or off resizes the image through UpdateOffsets, so the icon leaves
 * room for visible text.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class UIItemIconBehavior : UIImageBehavior {

  public TextMeshProUGUI textMesh;
  public TextMeshProUGUI prestigeMesh;
  public TextMeshProUGUI slotMesh;
  public RawImage slotIcon;
  public UINicerShadow shadow;

  public Item item { get; private set; }
  public UIItemIconBehavior SetItem(Item item) {
    // Tooltip state changes only when the object changes, but the visuals below refresh on every
    // call.
    if (item != this.item) {
      this.item = item;
      this.SetWantsTooltips(item != null);
      // If this icon owns the current tooltip, resetting the hover lets the tooltip be rebuilt for
      // the new item.
      if (this.wantsTooltips && Manager<UIManager>.Instance.tooltipElement == this) {
        Manager<UIManager>.Instance.ResetTooltipHover(this);
      }
    }
    if (item == null) {
      this.SetTexture(ManagerBehavior.Instance.BlankTexture);
      this.SetShadowColor(Color.clear);
      if (stats) {
        this.SetText("");
        this.SetValue("");
        this.SetSlot("");
      }
    } else {
      this.SetColor(item.GetIconColor());
      this.SetTexture(item.type.definition.iconTexture);
      this.SetShadowColor(item.GetIconShadowColor());
      if (stats) {
        this.SetText(item.GetIconText());
        this.SetValue(item.GetIconValueText());
        this.SetSlot(item.GetIconSlotText());
        // The slot text color comes from durability, with light grey passed as the default.
        this.SetSlotColor(item.GetDurabilityColor(new Color(0.8f, 0.8f, 0.8f)));
      }
    }
    return this;
  }

  public BelongingFacet belonging { get; private set; }
  /// <summary>
  /// Each setter stores only its own field, so an item and a belonging can both be set;
  /// InstanceTooltip uses the item first.
  /// </summary>
  public UIItemIconBehavior SetBelonging(BelongingFacet belonging) {
    if (belonging != this.belonging) {
      this.belonging = belonging;
      this.SetWantsTooltips(belonging != null);
      if (this.wantsTooltips && Manager<UIManager>.Instance.tooltipElement == this) {
        Manager<UIManager>.Instance.ResetTooltipHover(this);
      }
    }
    if (belonging == null) {
      this.SetTexture(ManagerBehavior.Instance.BlankTexture);
      this.SetShadowColor(Color.clear);
      if (stats) {
        this.SetText("");
        this.SetValue("");
        this.SetSlot("");
      }
    } else {
      this.SetTexture(belonging.GetIconTexture());
      this.SetColor(belonging.GetIconColor());
      this.SetShadowColor(belonging.GetIconShadowColor());
      if (stats) {
        this.SetText("");
        this.SetSlot("");
        // Belongings show only prestige in the value line, in a color chosen by the belonging.
        this.SetValue(belonging.GetIconPrestigeText(), belonging.GetIconPrestigeColor(null));
      }
    }
    return this;
  }

  public bool stats { get; private set; }
  public UIItemIconBehavior SetStats(bool stats) {
    this.stats = stats;
    // This branch reads only item, so turning stats on while only a belonging is set clears all
    // three lines.
    if (!stats || item == null) {
      this.SetText("");
      this.SetValue("");
      this.SetSlot("");
    } else {
      this.SetText(item.GetIconText());
      this.SetValue(item.GetIconValueText());
      this.SetSlot(item.GetIconSlotText());
    }
    return this;
  }

  public bool wantsShadow { get; private set; } = true;
  public UIItemIconBehavior SetWantsShadow(bool wantsShadow) {
    this.wantsShadow = wantsShadow;
    // The shadow is shown only when it is wanted and its color is not clear.
    this.shadow.enabled = wantsShadow && this.shadow.effectColor != Color.clear;
    return this;
  }

  private void InstanceTooltip(UIWindowBehavior popup) {
    if (this.item != null) {
      UIItemWindowContents.InstanceTooltip(popup, this.item);
    } else if (this.belonging != null) {
      // A belonging backed by an item shows the regular item tooltip.
      if (this.belonging is ItemBelongingFacet itemBelonging) {
        UIItemWindowContents.InstanceTooltip(popup, itemBelonging.item);
      } else {
        ComplexBelongingTooltipWindowContents.InstanceTooltip(popup, this.belonging, false);
      }
    }
  }

  protected override void Awake() {
    base.Awake();
    this.UpdateOffsets();
    // The tooltip content is built only on demand, through InstanceTooltip.
    this.SetTooltipProvider(new UIElementBehaviorTooltipProvider(this.InstanceTooltip));
  }

  private void UpdateOffsets() {
    RectTransform icon = this.image.transform as RectTransform;
    // Each visible text line takes 5 units from the icon. With minHeight 40 and both lines on, the
    // icon is 30 tall, inset 5 from the top and 5 from the bottom.
    icon.SetSizeWithCurrentAnchors(
      RectTransform.Axis.Vertical,
      this.adb.minHeight - (this.textMesh.gameObject.activeSelf ? 5 : 0) - (this.prestigeMesh.gameObject.activeSelf ? 5 : 0)
    );
    icon.offsetMax = new Vector2(0f, this.textMesh.gameObject.activeSelf ? -5 : 0);
    icon.offsetMin = new Vector2(0, this.prestigeMesh.gameObject.activeSelf ? 5 : 0);
  }

  public override UIElementBehavior SetRaycastTarget(bool enabled) {
    // Only the image's raycast flag changes; the base implementation is not called.
    this.image.raycastTarget = enabled;
    return this;
  }

  public UIItemIconBehavior EnableUpperText(bool enabled) {
    this.textMesh.gameObject.SetActive(enabled);
    this.UpdateOffsets();
    return this;
  }

  public UIItemIconBehavior EnableLowerText(bool enabled) {
    this.prestigeMesh.gameObject.SetActive(enabled);
    // The lower text switch controls the prestige and slot lines together.
    this.slotMesh.gameObject.SetActive(enabled);
    this.UpdateOffsets();
    return this;
  }

  public UIItemIconBehavior SetText(string text) {
    this.textMesh.text = text;
    return this;
  }

  public UIItemIconBehavior SetValue(string text) {
    this.prestigeMesh.text = text;
    // This overload always uses the manager's default value color.
    this.prestigeMesh.color = ManagerBehavior.Instance.valueColor;
    return this;
  }

  public UIItemIconBehavior SetValue(string text, Color color) {
    this.prestigeMesh.text = text;
    this.prestigeMesh.color = color;
    return this;
  }

  public UIItemIconBehavior SetSlot(string text) {
    this.slotMesh.text = text;
    return this;
  }

  public UIItemIconBehavior SetSlotImage(Texture texture) {
    this.slotIcon.texture = texture;
    return this;
  }

  public UIItemIconBehavior SetSlotColor(Color color) {
    this.slotMesh.color = color;
    return this;
  }

  public UIItemIconBehavior SetEffectScale(float scale) {
    if (this.wantsShadow) {
      // The shadow falls straight down by scale units. Nothing changes while shadows are unwanted.
      this.shadow.effectDistance = new Vector2(0f, -scale);
    }
    return this;
  }

  public UIItemIconBehavior SetShadowColor(Color color) {
    if (this.wantsShadow) {
      // A clear color turns the shadow off instead of drawing it transparent. Nothing happens when
      // wantsShadow is false.
      if (color == Color.clear) {
        this.shadow.enabled = false;
      } else {
        this.shadow.enabled = true;
        this.shadow.effectColor = color;
      }
    }
    return this;
  }

}
