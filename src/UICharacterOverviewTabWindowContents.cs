/*
 * Shows a character overview tab with three scroll lists in a row: fixed property lines, the
 * inventory in two icon columns, and ability icons one per row. Each list's row count derives from
 * targetHeight. Start builds fixed element arrays and registers display, blank, filter and tooltip
 * callbacks, which the lists call with slot and entry indices. Refresh first works out what
 * alignment the player can see, then redraws properties. It sorts the character's inventory list
 * in place before redrawing inventory and abilities. SetCharacter also snaps the ability icons'
 * clickable state, once they exist and the component is active.
 */
using System;
using System.Globalization;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class UICharacterOverviewTabWindowContents : UICharacterTabWindowContents
{
    /// <summary>
    /// The inventory uses two icons per row; abilities use one, which lets Start index icons by row
    /// alone.
    /// </summary>
    private const int displayedInventoryPerRow = 2;
    private const int displayedAbilitiesPerRowCount = 1;

    private UILabelBehavior nameLabel;
    private UIIconButtonBehavior levelUpButton;
    private UILabelBehavior titleLabel;
    private UILabelBehavior actionLabel;

    private UIVerticalScrollList propertiesScroll;
    private UILabelBehavior[] propertyLabels;

    private UIElementBehavior statsPanel;

    private UIElementBehavior inventoryPanel;
    private UIVerticalScrollList inventoryScroll;
    private UIItemIconBehavior[] inventoryItems;

    private UILayoutBehavior abilitiesPanel;
    private UIVerticalScrollList abilitiesScroll;
    private UIElementBehavior[] abilityIconRows;
    private UIAbilityIcon[] abilityIcons;

    /// <summary>
    /// The order and count of these keys drive the property list, so Refresh asks for
    /// properties.Length (9) entries. The same strings are matched in DisplayProperty and
    /// PropertyTooltip, so any new key needs a case in both.
    /// </summary>
    public static string[] properties = { "alignment", "gender", "age", "level", "xp", "melee", "ranged", "armor", "move" };

    /// <summary>
    /// These are filled by Refresh before the properties redraw. They start as Neutral and not
    /// known, and keep their last values when there is no player kingdom.
    /// </summary>
    private PawnAlignment alignment = PawnAlignment.Neutral;
    private bool knowsAlignment;

    /// <summary>
    /// Row heights are 18, 50 and 40 under a 24-high header. A targetHeight of 224 gives 200/18 =
    /// 11 property rows, 200/50 = 4 inventory rows (8 icons) and 200/40 = 5 ability rows.
    /// </summary>
    private int displayedPropertyRows { get { return OctoberMath.FloorToInt((targetHeight - 24) / 18); } }
    private int displayedInventoryRows { get { return OctoberMath.FloorToInt((targetHeight - 24) / 50); } }
    private int displayedAbilityRowsCount { get { return OctoberMath.FloorToInt((targetHeight - 24) / 40); } }

    public override void SetCharacter(Character character)
    {
        base.SetCharacter(character);

        // abilityIcons is null until Start, and the snap only happens while this component is
        // active and enabled.
        if (isActiveAndEnabled && abilityIcons != null)
        {
            foreach (UIAbilityIcon abilityIcon in abilityIcons)
                abilityIcon.clickable.SnapToState();
        }
    }

    private void DisplayProperty(int disp, int entry)
    {
        // The property key is stored on the label so PropertyTooltip can read it back from the
        // tooltip element.
        propertyLabels[disp].SetObject(properties[entry]);
        switch (properties[entry])
        {
            case "alignment":
                // The text is "Unknown" unless the alignment is known. The color is the bad color
                // for Evil, the good color for Good, and white otherwise.
                propertyLabels[disp].SetText(knowsAlignment ? alignment.ToString() : "Unknown").SetFontColor(alignment == PawnAlignment.Evil ? ManagerBehavior.Instance.badUIColor : (alignment == PawnAlignment.Good ? ManagerBehavior.Instance.goodUIColor : Color.white));
                break;
            case "gender":
                propertyLabels[disp].SetText(character.gender);
                break;
            case "age":
                propertyLabels[disp].SetText("Age: " + OctoberMath.FloorToInt(character.age));
                break;
            case "level":
                propertyLabels[disp].SetText("Level: " + character.level);
                break;
            case "xp":
                // Characters outside the player faction show "???". Player characters below level
                // 20 whose age still earns XP show the floored XP over the XP needed, so 37.8 of
                // 50 reads "XP: 37/50". Everyone else shows "Peaked".
                if (Manager<FactionManager>.Instance.IsPlayerFaction(character.faction))
                    if (character.level < 20 && Character.AgeXPRate(character.age) > 0)
                        propertyLabels[disp].SetText("XP: " + (character.level < 20 ? OctoberMath.FloorToInt(character.xp).ToString() + "/" + character.ExperienceNeeded(character.level).ToString() : character.xp.ToString()));
                    else
                        propertyLabels[disp].SetText("XP: Peaked");
                else
                    propertyLabels[disp].SetText("XP: ???");
                break;
            case "melee":
                propertyLabels[disp].SetText("Melee: " + character.GetAttributeLevelAndPotential("Melee"));
                break;
            case "ranged":
                propertyLabels[disp].SetText("Ranged: " + character.GetAttributeLevelAndPotential("Ranged"));
                break;
            case "armor":
                propertyLabels[disp].SetText("Armor: " + Mathf.RoundToInt(character.stats.GetStatValue("Armor")));
                break;
            case "move":
                // Shows modified MoveSpeed as a percentage of its raw value, with at most one
                // decimal in invariant culture. A stat of 4.5 on a raw 5 shows "90%", and 5.25 on
                // 5 shows "105%".
                propertyLabels[disp].SetText("Move: " + (100 * (character.stats.GetStatValue("MoveSpeed") / character.stats.GetStatRawValue("MoveSpeed"))).ToString("0.#", NumberFormatInfo.InvariantInfo) + "%");
                break;
        }
    }

    private void DisplayBlankProperty(int disp)
    {
        // Clearing the object means PropertyTooltip matches no case for a blank row and adds
        // nothing to the popup.
        propertyLabels[disp].SetText(null).SetObject(null);
    }

    private void PropertyTooltip(UIWindowBehavior popup)
    {
        string propName = Manager<UIManager>.Instance.tooltipElement.obj as string;
        // Only alignment, gender, melee and ranged have tooltips; the other keys and blank rows
        // fall through.
        switch (propName)
        {
            case "alignment":
                TextTooltipWindowContents.InstanceTooltip(popup, "Alignment");
                break;
            case "gender":
                TextTooltipWindowContents.InstanceTooltip(popup, "Gender");
                break;
            case "melee":
                MeleeTooltip(popup);
                break;
            case "ranged":
                RangedTooltip(popup);
                break;
        }
    }

    /// <summary>
    /// Returns true only for cosmetic-only items, and is passed to the inventory list as its filter
    /// callback.
    /// </summary>
    private bool FilterInventory(int entry)
    {
        if (character.inventory.items[entry].type.definition.cosmeticOnly)
            return true;
        return false;
    }

    private void DisplayInventory(int disp, int entry)
    {
        inventoryItems[disp].SetItem(character.inventory.items[entry]);
    }

    private void DisplayInventoryBlank(int disp)
    {
        inventoryItems[disp].SetItem(null);
    }

    /// <summary>
    /// Clicks only trigger abilities for player-faction characters, and only abilities with an
    /// active activation; clicks on passive abilities and blank icons do nothing.
    /// </summary>
    private void ActivateAbility()
    {
        if (Manager<FactionManager>.Instance.IsPlayerFaction(character.faction))
        {
            if (UIElementBehavior.current.obj is Ability ability && ability.activation is ActiveAbilityActivation)
                ability.AbilityTriggeredFromUI();
        }
    }

    /// <summary>
    /// Blank icons hold no Ability object, so they produce no tooltip.
    /// </summary>
    private void DisplayAbilityTooltip(UIWindowBehavior popup)
    {
        if (UIElementBehavior.current is UIAbilityIcon icon)
        {
            if (icon.obj is Ability ability)
                TextTooltipWindowContents.InstanceTooltip(popup, ability.type.name + " Ability<br>" + ability.type.description);
        }
    }

    /// <summary>
    /// Fills every icon property, because slots are reused across entries and characters. An icon
    /// counts as usable only for an active activation whose CanActivate is true; passive abilities
    /// are never usable.
    /// </summary>
    private void DisplayAbility(int disp, int entry)
    {
        Ability ability = character.abilities.abilities[entry];
        abilityIcons[disp].SetHidden(false);
        abilityIcons[disp].SetPassive(ability.activation is PassiveAbilityActivation);
        abilityIcons[disp].SetIconTexture(ability.type.icon);
        abilityIcons[disp].SetObject(ability);
        abilityIcons[disp].SetModifierTexture(ability.type.modifierIcon != null ? ability.type.modifierIcon : ManagerBehavior.Instance.BlankTexture);
        abilityIcons[disp].SetCooldownProgress(ability.activation.CooldownProgress());
        abilityIcons[disp].SetWantsTooltips(true);
        abilityIcons[disp].SetCost(ability.activation.Cost(), ability.activation.CostColor());
        abilityIcons[disp].SetAbilityActive(ability.active);
        if (ability.activation is ActiveAbilityActivation)
        {
            bool canActivate = ability.activation.CanActivate();
            abilityIcons[disp].SetUsable(canActivate);
        }
        else
            abilityIcons[disp].SetUsable(false);
    }

    /// <summary>
    /// Blank slots are hidden and lose their object, so click and tooltip handlers find no Ability
    /// on them.
    /// </summary>
    private void DisplayBlankAbility(int disp)
    {
        abilityIcons[disp].SetHidden(true);
        abilityIcons[disp].SetPassive(true);
        abilityIcons[disp].SetObject(null);
        abilityIcons[disp].SetIconTexture(ManagerBehavior.Instance.BlankTexture);
        abilityIcons[disp].SetModifierTexture(ManagerBehavior.Instance.BlankTexture);
        abilityIcons[disp].SetWantsTooltips(false);
        abilityIcons[disp].SetCost(null, Color.clear);
    }

    private void MeleeTooltip(UIWindowBehavior popup)
    {
        AttributeTooltipWindowContents.InstanceTooltip(popup, character, "Melee");
    }

    private void RangedTooltip(UIWindowBehavior popup)
    {
        AttributeTooltipWindowContents.InstanceTooltip(popup, character, "Ranged");
    }

    protected override void Start()
    {
        base.Start();

        UILayoutBehavior container = Manager<UIManager>.Instance.AddHorizontalGroup(window);

        statsPanel = Manager<UIManager>.Instance.AddVerticalGroup(container);
        Manager<UIManager>.Instance.AddLabel(statsPanel, "General", false).SetFontStyle(FontStyles.Bold).SetFontSize(16).SetFontColor(ManagerBehavior.Instance.headerTextColor).SetWidth(100).SetHeight(24);
        propertiesScroll = Manager<UIManager>.Instance.AddVerticalScrollList(statsPanel, displayedPropertyRows, DisplayProperty, DisplayBlankProperty, null, true, UIVerticalScrollList.Direction.TopToBottom, 1);
        propertyLabels = new UILabelBehavior[displayedPropertyRows];
        for (int i = 0; i < displayedPropertyRows; i++)
            propertyLabels[i] = (UILabelBehavior)Manager<UIManager>.Instance.AddLabel(propertiesScroll, "", true).SetFontColor(ManagerBehavior.Instance.textColor).SetWidth(100).SetHeight(18).SetTooltipProvider(PropertyTooltip);

        inventoryPanel = Manager<UIManager>.Instance.AddVerticalGroup(container);
        Manager<UIManager>.Instance.AddLabel(inventoryPanel, "Inventory", false).SetFontStyle(FontStyles.Bold).SetFontSize(16).SetFontColor(ManagerBehavior.Instance.headerTextColor).SetWidth(85).SetHeight(24);
        // This list passes the filter and a per-row count of 2, so each display slot is one icon
        // rather than one row.
        inventoryScroll = Manager<UIManager>.Instance.AddVerticalScrollList(inventoryPanel, displayedInventoryRows, DisplayInventory, DisplayInventoryBlank, FilterInventory, false, UIVerticalScrollList.Direction.TopToBottom, displayedInventoryPerRow);
        // Icons are stored flat by r * 2 + c, so row 1 column 0 is slot 2.
        inventoryItems = new UIItemIconBehavior[displayedInventoryRows * displayedInventoryPerRow];
        for (int r = 0; r < displayedInventoryRows; r++)
        {
            UILayoutBehavior itemRow = Manager<UIManager>.Instance.AddHorizontalGroup(inventoryScroll);
            for (int c = 0; c < displayedInventoryPerRow; c++)
                inventoryItems[r * displayedInventoryPerRow + c] = (UIItemIconBehavior)Manager<UIManager>.Instance.AddItemIcon(itemRow, (Item)null).SetStats(true).SetWidth(40).SetHeight(50);
        }

        abilitiesPanel = Manager<UIManager>.Instance.AddVerticalGroup(container);
        abilitiesPanel.SetChildAlignment(TextAnchor.UpperCenter);
        Manager<UIManager>.Instance.AddLabel(abilitiesPanel, "Abilities", false).SetFontStyle(FontStyles.Bold).SetFontSize(16).SetAlignment(TextAlignmentOptions.Center).SetFontColor(ManagerBehavior.Instance.headerTextColor).SetWidth(75).SetHeight(24);
        abilitiesScroll = Manager<UIManager>.Instance.AddVerticalScrollList(abilitiesPanel, displayedAbilityRowsCount, DisplayAbility, DisplayBlankAbility, null, true, UIVerticalScrollList.Direction.TopToBottom, displayedAbilitiesPerRowCount);
        abilityIconRows = new UIElementBehavior[displayedAbilityRowsCount];
        abilityIcons = new UIAbilityIcon[displayedAbilityRowsCount];
        for (int r = 0; r < displayedAbilityRowsCount; r++)
        {
            abilityIconRows[r] = Manager<UIManager>.Instance.AddHorizontalGroup(abilitiesScroll);
            for (int c = 0; c < displayedAbilitiesPerRowCount; c++)
            {
                UIAbilityIcon abilityIcon = (UIAbilityIcon)Manager<UIManager>.Instance.AddAbilityIcon(abilityIconRows[r], ManagerBehavior.Instance.BlankTexture, null).SetHidden(true).SetHeight(40).SetWidth(40);
                abilityIcon.AddLeftClickHandler(ActivateAbility);
                abilityIcon.SetTooltipProvider(DisplayAbilityTooltip);
                // With one icon per row c is always 0, so r + c is just the row index.
                abilityIcons[r + c] = abilityIcon;
            }
        }

        Refresh();
    }

    public override void Refresh()
    {
        base.Refresh();

        if (character != null && statsPanel != null)
        {
            // If the character is the player kingdom's ruler, the true alignment is known; for
            // anyone else the kingdom reports what it knows.
            if (Manager<KingdomManager>.Instance.playerKingdom != null)
            {
                if (Manager<KingdomManager>.Instance.playerKingdom.ruler == character.pawn)
                {
                    alignment = character.pawn.alignmentInfo.alignment;
                    knowsAlignment = true;
                }
                else
                    Manager<KingdomManager>.Instance.playerKingdom.GetKnownAlignment(character.pawn, out alignment, out knowsAlignment);
            }

            propertiesScroll.Refresh(properties.Length);

            // Sorts descending by equippedInSlot, then descending by id. With comparisons of -1, 0
            // or 1, the doubled slot term decides and id only breaks ties. For example, slot 2 and
            // id 3 against slot 1 and id 5 gives -2 + 1 = -1, so the slot-2 item comes first. The
            // sort reorders the character's own list, not a copy.
            character.inventory.items.Sort((item1, item2) =>
            {
                return item2.equippedInSlot.CompareTo(item1.equippedInSlot) * 2 + item2.id.CompareTo(item1.id);
            });
            inventoryScroll.Refresh(character.inventory.items.Count);

            abilitiesScroll.Refresh(character.abilities.abilities.Count);
        }
    }
}
