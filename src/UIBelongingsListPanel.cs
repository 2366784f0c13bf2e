/*
 * Shows the contents of one belongings holder, either a character or the kingdom, as a scrolling
 * table with filters, sort headers, per-row toggles and a transfer button that moves things into a
 * paired panel. BuildPanel must run first: it sets the mode, builds the header and a fixed pool of
 * row widgets, and registers DisplayBelonging and DisplayBlankBelonging with the scroll list.
 * SetBelongings stores the holder and calls Refresh. Refresh rebuilds the entries list by
 * filtering the belongings, merging stacks and picking one item per equipment slot, then sorts the
 * list and hands its count to the scroll list, which fills the visible rows. Each toggle, filter
 * and transfer handler changes state and then calls Refresh again.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class UIBelongingsListPanel
{
    /// <summary>
    /// Upper limit on the number of visible rows; BuildPanel lowers the count further on short
    /// screens.
    /// </summary>
    private static int DisplayedSlots = 21;

    /// <summary>
    /// SetCharacterTab only recognises "Prestige", "Overview" and "Jobs"; the default matches the
    /// tab that BuildPanel opens first.
    /// </summary>
    public string characterTab = "Prestige";

    public UIBelongingsListWindowContents contents;
    public UIPanelBehavior panel;
    public UILabelBehavior title;
    public UIButtonBehavior owner;

    private UIButtonBehavior prestigeButton;
    private UIButtonBehavior overviewButton;
    private UIButtonBehavior jobsButton;
    private UICharacterPrestigeTabWindowContents prestigeTab;
    private UICharacterOverviewTabWindowContents overviewTab;
    private UICharacterJobsTabWindowContents jobsTab;

    private UILayoutBehavior headerRow;
    private UIClickableLabelBehavior slotHeader;
    private UIClickableLabelBehavior prestigeHeader;

    private UIVerticalScrollList slotsScroll;
    /// <summary>
    /// Row layouts, with the same index as slots.
    /// </summary>
    private UILayoutBehavior[] displays;
    /// <summary>
    /// Pool of reusable row widgets, indexed by display position rather than by entry;
    /// DisplayBelonging assigns an entry to a row each time the scroll list redraws.
    /// </summary>
    private BelongingSlot[] slots;

    private UIIconButtonBehavior typeFilter;
    /// <summary>
    /// Set together with filteredSlot by FilterBelongings and cleared by ClearFilter; null means
    /// every belonging type passes.
    /// </summary>
    private System.Type filteredType = null;
    /// <summary>
    /// Equipment slot name that item belongings must match; non-item belongings are not checked
    /// against it.
    /// </summary>
    private string filteredSlot = null;

    private UIIconButtonBehavior buffFilter;
    /// <summary>
    /// Null means any buff. When it is set, Refresh drops stacked items and non-item belongings,
    /// and it keeps only instanced items that carry this buff.
    /// </summary>
    private InstancedItemBuffDefinition filteredBuff = null;

    /// <summary>
    /// Exists only in kingdom mode. On shows only junk items, Off hides junk, and the mixed state
    /// reached by cycling shows both.
    /// </summary>
    private UIToggleBehavior junkFilter;

    /// <summary>
    /// Cleared on every Refresh. It maps an equipment slot name to the entry that the slot column
    /// labels, which is either the best item for that slot or a placeholder for an empty slot.
    /// </summary>
    private Dictionary<string, SlotBelongingsListEntry> slotEntries = new Dictionary<string, SlotBelongingsListEntry>();
    /// <summary>
    /// Refresh does not clear this cache, so each belonging keeps one entry object across refreshes
    /// and only its valuation and slot label are updated.
    /// </summary>
    private Dictionary<BelongingFacet, BelongingBelongingsListEntry> belongingEntries =
        new Dictionary<BelongingFacet, BelongingBelongingsListEntry>();
    /// <summary>
    /// One merged entry per stacked item type. Refresh resets every quantity to zero and then adds
    /// the instances back up, so an entry whose quantity stays at zero is left out of entries.
    /// </summary>
    private Dictionary<StackedItemType, StackBelongingsListEntry> stackEntries =
        new Dictionary<StackedItemType, StackBelongingsListEntry>();
    /// <summary>
    /// Sorted list that the scroll list pages through. Row toggles store an index into this list
    /// through SetIndex, and the junk, salvage and force handlers read that index back.
    /// </summary>
    private List<BelongingsListEntry> entries = new List<BelongingsListEntry>();

    /// <summary>
    /// Mode set by BuildPanel. Kingdom mode adds junk and salvage columns and Give buttons.
    /// Character mode adds a slot column, an equipped mark, a Prefer toggle, Take buttons and the
    /// character tabs.
    /// </summary>
    public bool kingdom;
    public BelongingsFacet belongings;
    public Character character;
    /// <summary>
    /// Panel that receives transfers; Transfer also refreshes it.
    /// </summary>
    public UIBelongingsListPanel targetPanel;

    public UIBelongingsListPanel(UIBelongingsListWindowContents contents)
    {
        this.contents = contents;
    }

    /// <summary>
    /// Stores the holder and sets the title from its actor. A Character actor is also selected and
    /// passed to the three tabs, and a Faction actor gets the kingdom title. Refresh then rebuilds
    /// the list.
    /// </summary>
    public void SetBelongings(BelongingsFacet belongings)
    {
        this.belongings = belongings;

        character = belongings.actor as Character;
        if (character != null)
        {
            Manager<SelectionManager>.Instance.Select(character.behavior, false, true, true);
            title.SetText(character.GetName());
            prestigeTab.SetCharacter(character);
            overviewTab.SetCharacter(character);
            jobsTab.SetCharacter(character);
        }
        else if (belongings.actor is Faction)
        {
            title.SetText("Your Kingdom");
        }

        Refresh();
    }

    public void SetTarget(UIBelongingsListPanel targetPanel)
    {
        this.targetPanel = targetPanel;
    }

    /// <summary>
    /// Highlights the matching button and shows only the matching tab window; any other string
    /// hides all three.
    /// </summary>
    private void SetCharacterTab(string tab)
    {
        characterTab = tab;
        prestigeButton.SetActivated(tab == "Prestige");
        overviewButton.SetActivated(tab == "Overview");
        jobsButton.SetActivated(tab == "Jobs");
        prestigeTab.window.SetActive(tab == "Prestige");
        overviewTab.window.SetActive(tab == "Overview");
        jobsTab.window.SetActive(tab == "Jobs");
    }

    /// <summary>
    /// UIElementBehavior.current.index is the entries index that DisplayBelonging stored on this
    /// toggle, not the display row. Entries that are not item belongings are ignored. The refresh
    /// lets the junk filter drop the row at once.
    /// </summary>
    private void ToggleJunk(UIToggleBehavior.Value value)
    {
        BelongingBelongingsListEntry entry = entries[UIElementBehavior.current.index] as BelongingBelongingsListEntry;
        if (entry != null)
        {
            ItemBelongingFacet belonging = entry.belonging as ItemBelongingFacet;
            if (belonging != null)
            {
                belonging.item.SetJunk(value == UIToggleBehavior.Value.On);
                Refresh();
            }
        }
    }

    /// <summary>
    /// The toggle value is not used; the state flips according to whether the item already has a
    /// salvage command, and the refresh redraws the toggle from that command.
    /// </summary>
    private void ToggleSalvage(UIToggleBehavior.Value value)
    {
        BelongingBelongingsListEntry entry = entries[UIElementBehavior.current.index] as BelongingBelongingsListEntry;
        if (entry != null)
        {
            ItemBelongingFacet belonging = entry.belonging as ItemBelongingFacet;
            if (belonging != null)
            {
                Item item = belonging.item;
                if (item.salvageCommand == null)
                {
                    item.GetOrIssueSalvageCommand();
                }
                else
                {
                    item.CancelSalvageCommand();
                }

                Refresh();
            }
        }
    }

    /// <summary>
    /// Flips the Prefer flag whatever the toggle reports. When the flag turns on, every other item
    /// in this holder with the same equipment slot loses its flag, so each slot keeps at most one
    /// preferred item. BelongingSlotScore then ranks that item first for the slot.
    /// </summary>
    private void ToggleForce(UIToggleBehavior.Value value)
    {
        BelongingBelongingsListEntry entry = entries[UIElementBehavior.current.index] as BelongingBelongingsListEntry;
        if (entry != null)
        {
            ItemBelongingFacet belonging = entry.belonging as ItemBelongingFacet;
            if (belonging != null)
            {
                belonging.SetForceEquip(!belonging.forceEquip);

                if (belonging.forceEquip)
                {
                    foreach (BelongingFacet other in this.belongings.belongings)
                    {
                        if (other == entry.belonging) continue;
                        ItemBelongingFacet otherItem = other as ItemBelongingFacet;
                        if (otherItem != null && otherItem.item.type.definition.equipmentSlot ==
                            belonging.item.type.definition.equipmentSlot)
                        {
                            otherItem.SetForceEquip(false);
                        }
                    }
                }

                Refresh();
            }
        }
    }

    /// <summary>
    /// disp is the display row captured in BuildPanel, so the entry comes from the row and not from
    /// entries. Blank rows have a null entry, and slot placeholders are neither kind, so both do
    /// nothing.
    /// </summary>
    private void Transfer(int disp)
    {
        BelongingSlot slot = slots[disp];

        BelongingBelongingsListEntry belongingEntry = slot.entry as BelongingBelongingsListEntry;
        if (belongingEntry != null)
        {
            // A refused transfer leaves both panels unchanged.
            if (!belongings.RefuseTransfer(belongingEntry.belonging))
            {
                // Moves the belonging straight to the target holder, then refreshes both panels so
                // it leaves this list and shows in the other.
                belongingEntry.belonging.SetOwner(targetPanel.belongings, BelongingFacet.OwnerChangeReason.General,
                    false);
                Refresh();
                targetPanel.Refresh();
            }
        }
        else
        {
            // Stacks open a popup to choose a quantity, capped at the merged quantity of the
            // entry; give follows this panel's mode.
            StackBelongingsListEntry stackEntry = slot.entry as StackBelongingsListEntry;
            if (stackEntry != null)
            {
                UIBelongingsTransferXWindowContents transferX = Manager<UIManager>.Instance
                    .AddPopupWindow(true, false, false)
                    .InstanceContents<UIBelongingsTransferXWindowContents>();
                transferX.from = this.belongings;
                transferX.to = targetPanel.belongings;
                transferX.type = stackEntry.type;
                transferX.available = stackEntry.quantity;
                transferX.give = this.kingdom;
            }
        }
    }

    /// <summary>
    /// Refresh reads junkFilter.value directly, so the passed value is not needed; the scroll
    /// resets because the entry count changes.
    /// </summary>
    private void ToggleJunkFilter(UIToggleBehavior.Value value)
    {
        slotsScroll.Reset();
        Refresh();
    }

    /// <summary>
    /// Callback for the "all" choice of the type popup; it removes the type and slot filter
    /// together.
    /// </summary>
    private void ClearFilter()
    {
        filteredType = null;
        filteredSlot = null;
        typeFilter.SetActivated(false);
        slotsScroll.Reset();
        Refresh();
    }

    /// <summary>
    /// Callback for a type choice; slot can be null to filter by type only.
    /// </summary>
    private void FilterBelongings(System.Type type, string slot)
    {
        filteredType = type;
        filteredSlot = slot;
        typeFilter.SetActivated(true);
        slotsScroll.Reset();
        Refresh();
    }

    private void ShowFilterType()
    {
        UIBelongingTypeSelectionWindowContents contents = Manager<UIManager>.Instance
            .AddPopupWindow(true, false, false)
            .InstanceContents<UIBelongingTypeSelectionWindowContents>();
        // The popup calls back into this panel, which applies the filter and refreshes.
        contents.onTypeChosen = FilterBelongings;
        contents.onAllChosen = ClearFilter;
    }

    /// <summary>
    /// The object comes from the popup option. The "Any" option carries null, so picking it clears
    /// the filter and turns off the button highlight.
    /// </summary>
    private void FilterBuffs(string name, object buff)
    {
        filteredBuff = buff as InstancedItemBuffDefinition;
        buffFilter.SetActivated(filteredBuff != null);
        slotsScroll.Reset();
        Refresh();
    }

    private void ShowFilterBuff()
    {
        UISelectionPopupWindowContents window = Manager<UIManager>.Instance
            .AddPopupWindow(true, false, false)
            .InstanceContents<UISelectionPopupWindowContents>();
        window.AddOption("Any", null, null);

        // Sorts the manager's shared buff list in place by name before listing it, which also
        // changes its order for other users of the list.
        Manager<ItemManager>.Instance.buffTypes.Sort(
            (a, b) => a.name.CompareTo(b.name));
        foreach (InstancedItemBuffDefinition buff in Manager<ItemManager>.Instance.buffTypes)
        {
            window.AddOption(buff.name, buff, null);
        }

        // Every option, "Any" included, goes to FilterBuffs.
        window.AddCallback(FilterBuffs);
    }

    /// <summary>
    /// Reads the object that DisplayBelonging set on the row's name group; stack and placeholder
    /// rows set null and turn tooltips off. Items get the item tooltip, and other belongings get
    /// the general belonging tooltip.
    /// </summary>
    private void SlotTooltipProvider(UIWindowBehavior popup)
    {
        BelongingFacet belonging = Manager<UIManager>.Instance.tooltipElement.obj as BelongingFacet;
        if (belonging != null)
        {
            ItemBelongingFacet item = belonging as ItemBelongingFacet;
            if (item != null)
            {
                UIItemWindowContents.InstanceTooltip(popup, item.item);
                return;
            }

            ComplexBelongingTooltipWindowContents.InstanceTooltip(popup, belonging, false);
        }
    }

    /// <summary>
    /// Explains the prestige figure of the hovered row. It reads the entry that DisplayBelonging
    /// set on the prestige label, lists the base value, and, unless the value is fixed, adds one
    /// line for each valuation that changes it.
    /// </summary>
    private void PrestigeTooltipProvider(UIWindowBehavior window)
    {
        if (UIElementBehavior.current.obj == null) return;
        IPawnValuable valuable = null;
        float value = default(float);
        bool fixedValue = false;
        BelongingBelongingsListEntry belongingEntry = UIElementBehavior.current.obj as BelongingBelongingsListEntry;
        if (belongingEntry != null)
        {
            valuable = belongingEntry.belonging.GetValuable();
            value = belongingEntry.belonging.GetValue(true);
            ItemBelongingFacet facet = belongingEntry.belonging as ItemBelongingFacet;
            if (facet != null)
            {
                fixedValue = facet.item.type.definition.fixedTradeValue;
            }
        }
        else
        {
            StackBelongingsListEntry stackEntry = UIElementBehavior.current.obj as StackBelongingsListEntry;
            if (stackEntry != null)
            {
                valuable = stackEntry.type;
                // A stack shows the value of one unit: the type value divided by its stack limit.
                value = stackEntry.type.value / stackEntry.type.stackLimit;
                fixedValue = stackEntry.type.fixedTradeValue;
            }
        }
        UILayoutBehavior layout = Manager<UIManager>.Instance.AddHorizontalGroup(window);
        UILayoutBehavior leftLayout = Manager<UIManager>.Instance.AddVerticalGroup(layout);
        UILayoutBehavior rightLayout = Manager<UIManager>.Instance.AddVerticalGroup(layout);
        Manager<UIManager>.Instance.AddLabel(leftLayout, "Value")
            .SizeWidthToContent();
        Manager<UIManager>.Instance.AddLabel(rightLayout, Mathf.RoundToInt(value).ToString())
            .SetFontColor(ManagerBehavior.Instance.valueColor)
            .SetAlignment(TextAlignmentOptions.Right)
            .SetWidth(45);
        // Fixed-value items and rows without a valuable show only the base value.
        if (!fixedValue && valuable != null)
        {
            List<SummedPawnValuation> summedValuations = new List<SummedPawnValuation>();
            // Valuations come from the pawn of the window's character, which is the same in both
            // panels of the window.
            if (this.contents.character.pawn.valuations != null)
            {
                foreach (PawnValuation valuation in this.contents.character.pawn.valuations)
                {
                    valuation.PopulateSummedValuation(summedValuations, 1f, valuable);
                }
            }

            if (summedValuations.Count > 0)
            {
                // Kingdom order puts higher multipliers first. When multipliers are equal, the
                // reversed description comparison decides.
                if (this.kingdom)
                {
                    summedValuations.Sort(
                        (a, b) => b.multiplier.CompareTo(a.multiplier) * 2 + b.description.CompareTo(a.description));
                }
                else
                {
                    // Sort in the other direction for characters' inventory so prestige
                    // symbols point in the right direction
                    summedValuations.Sort(
                        (a, b) => a.multiplier.CompareTo(b.multiplier) * 2 + b.description.CompareTo(a.description));
                }
            }

            // Factor in summed valuations so the math lines up.
            foreach (SummedPawnValuation summedValuation in summedValuations)
            {
                // The adjustments compound. With a value of 100 and multipliers 1.5 then 0.8, the
                // first line is 100*1.5-100 = +50, making 150, and the second is 150*0.8-150 =
                // -30, making 120. The order therefore changes each line's figure but not the
                // final total.
                float multValue = value * summedValuation.multiplier - value;

                value += multValue; // Add our multiplied value to the total.

                int convertedValue = Mathf.RoundToInt(multValue);
                // An adjustment that rounds to zero still changes the running value but gets no
                // line.
                if (convertedValue != 0)
                {
                    Manager<UIManager>.Instance.AddLabel(leftLayout, summedValuation.ToString())
                        .SizeWidthToContent();
                    // The format gives a sign to both positive and negative values.
                    Manager<UIManager>.Instance.AddLabel(rightLayout, convertedValue.ToString("+0;-0;0"))
                        .SetAlignment(TextAlignmentOptions.Right)
                        .SetFontColor(multValue > 0
                            ? ManagerBehavior.Instance.goodUIColor
                            : ManagerBehavior.Instance.badUIColor)
                        .SetWidth(45);
                }
            }
        }
    }

    /// <summary>
    /// Scroll list callback that fills display row disp with entries[entry]. Rows are reused for
    /// different entries, so every branch resets each widget it might have changed for an earlier
    /// entry.
    /// </summary>
    private void DisplayBelonging(int disp, int entry)
    {
        BelongingSlot slot = slots[disp];

        slot.entry = entries[entry];

        // Name width budget. Two buff abbreviations give buffCount 100 and take 50 off (180), the
        // E mark takes 16 (164), and a durability icon takes 32 (132).
        float nameWidth = 230;

        string name = slot.entry.GetName();

        if (slot.slot != null)
        {
            SlotBelongingsListEntry slotEntry = slot.entry as SlotBelongingsListEntry;
            if (slotEntry != null)
            {
                slot.slot.SetText(slotEntry.GetSlot());
            }
            else
            {
                slot.slot.SetText(null);
            }
        }

        BelongingBelongingsListEntry belongingEntry = slot.entry as BelongingBelongingsListEntry;
        if (belongingEntry != null)
        {
            slot.icon.SetBelonging(belongingEntry.belonging);
            slot.nameHoriz.SetObject(belongingEntry.belonging);
            slot.nameHoriz.SetWantsTooltips(true);
            ItemBelongingFacet item = belongingEntry.belonging as ItemBelongingFacet;
            if (item != null)
            {
                InstancedItem instancedItem = item.item as InstancedItem;
                if (instancedItem != null)
                {
                    // Rarity colour is applied as a rich-text colour tag around the name.
                    name = $"<color=#{ColorUtility.ToHtmlStringRGB(instancedItem.rarity.fontColor)}>{name}</color>";
                    string buffsText = null;
                    int buffCount = 0;
                    if (instancedItem.buffs != null)
                    {
                        foreach (InstancedItemBuff buff in instancedItem.buffs)
                        {
                            string abbreviation = buff.Abbreviation();
                            if (abbreviation != null)
                            {
                                if (buffsText != null) buffsText += " ";
                                buffsText += abbreviation;
                                // buffCount is a width in pixels, 50 per abbreviation, and becomes
                                // the width of the buffs label.
                                buffCount += 50;
                            }
                        }
                    }

                    if (buffsText != null)
                    {
                        slot.buffs.SetText(buffsText);
                        slot.buffs.SetWidth(buffCount);

                        // The first 50 pixels come from the default width of the buffs label, so
                        // only the extra width is taken from the name.
                        nameWidth -= buffCount - 50;
                    }
                    else
                    {
                        slot.buffs.SetText(null);
                        slot.buffs.SetWidth(50);
                    }
                }
                else
                {
                    slot.buffs.SetText(null);
                    slot.buffs.SetWidth(50);
                }

                if (slot.equipped != null)
                {
                    // A value of -1 means the item is not equipped.
                    if (item.item.equippedInSlot != -1)
                    {
                        slot.equipped.SetText("E");
                        slot.equipped.SetActive(true);
                        nameWidth -= 16;
                    }
                    else
                    {
                        slot.equipped.SetActive(false);
                    }
                }
            }
            else
            {
                slot.buffs.SetText(null);
                slot.buffs.SetWidth(50);

                if (slot.equipped != null)
                {
                    slot.equipped.SetActive(false);
                }
            }

            // Entries with no durability to show return the transparent default, so the alpha
            // check decides whether the icon and its 32 pixels appear.
            slot.durability.SetColor(slot.entry.GetDurabilityColor(Color.clear));
            if (slot.durability.image.color.a > 0)
            {
                slot.durability.SetActive(true);
                nameWidth -= 32;
            }
            else
            {
                slot.durability.SetActive(false);
            }
        }
        else
        {
            // Stacks and slot placeholders are not belongings, so the icon, colours and shadow
            // come from the entry itself, and name tooltips are turned off.
            slot.icon.SetBelonging(null);
            slot.icon.SetTexture(slot.entry.GetIconTexture());
            slot.icon.SetColor(slot.entry.GetIconColor());
            slot.icon.SetShadowColor(slot.entry.GetIconShadowColor());
            slot.durability.SetColor(slot.entry.GetDurabilityColor(Color.clear));
            slot.nameHoriz.SetObject(null);
            slot.nameHoriz.SetWantsTooltips(false);
            slot.name.SetFontColor(Color.white);
            if (slot.equipped != null)
            {
                slot.equipped.SetActive(false);
            }

            slot.durability.SetActive(false);
            slot.buffs.SetText(null);
            slot.buffs.SetWidth(50);
        }

        slot.name.SetText(name);
        slot.name.SetWidth(nameWidth);

        // The entry is attached so PrestigeTooltipProvider can find it on hover.
        slot.prestige.SetText(slot.entry.GetPrestige().ToString())
            .SetFontColor(slot.entry.GetPrestigeColor());
        slot.prestige.SetObject(slot.entry);

        if (slot.junk != null)
        {
            BelongingBelongingsListEntry belongingEntry2 = slot.entry as BelongingBelongingsListEntry;
            if (belongingEntry2 != null)
            {
                ItemBelongingFacet item = belongingEntry2.belonging as ItemBelongingFacet;
                if (item != null)
                {
                    Item instancedItem = item.item;
                    // SetIndex stores the entries index that ToggleJunk later reads back.
                    slot.junk.SetValue(instancedItem.junk ? UIToggleBehavior.Value.On : UIToggleBehavior.Value.Off)
                        .SetHidden(false).SetIndex(entry);
                }
                else
                {
                    slot.junk.SetHidden(true);
                }
            }
            else
            {
                slot.junk.SetHidden(true);
            }
        }

        if (slot.force != null)
        {
            BelongingBelongingsListEntry belongingEntry2 = slot.entry as BelongingBelongingsListEntry;
            if (belongingEntry2 != null)
            {
                ItemBelongingFacet item = belongingEntry2.belonging as ItemBelongingFacet;
                if (item != null)
                {
                    // The Prefer toggle only appears for items that have an equipment slot.
                    if (item.item.type.definition.equipmentSlot != null)
                    {
                        slot.force.SetValue(item.forceEquip ? UIToggleBehavior.Value.On : UIToggleBehavior.Value.Off)
                            .SetHidden(false).SetIndex(entry);
                    }
                    else
                    {
                        slot.force.SetHidden(true);
                    }
                }
                else
                {
                    slot.force.SetHidden(true);
                }
            }
            else
            {
                slot.force.SetHidden(true);
            }
        }

        if (slot.salvage != null)
        {
            BelongingBelongingsListEntry belongingEntry2 = slot.entry as BelongingBelongingsListEntry;
            if (belongingEntry2 != null)
            {
                ItemBelongingFacet item = belongingEntry2.belonging as ItemBelongingFacet;
                if (item != null)
                {
                    Item instancedItem = item.item;
                    // The salvage toggle only appears for items whose definition names a salvage
                    // place; it is On while a salvage command exists.
                    if (instancedItem.type.definition.salvageAt != null)
                    {
                        slot.salvage.SetValue(instancedItem.salvageCommand == null
                                ? UIToggleBehavior.Value.Off : UIToggleBehavior.Value.On)
                            .SetHidden(false).SetIndex(entry);
                    }
                    else
                    {
                        slot.salvage.SetHidden(true);
                    }
                }
                else
                {
                    slot.salvage.SetHidden(true);
                }
            }
            else
            {
                slot.salvage.SetHidden(true);
            }
        }

        // In kingdom mode, single belongings get "Give" and every other row gets "Give X". In
        // character mode, slot placeholders hide the button because Transfer has nothing to move
        // for them.
        slot.transfer.SetHidden(false);
        if (kingdom)
        {
            if (slot.entry is BelongingBelongingsListEntry)
            {
                slot.transfer.SetText("Give");
            }
            else
            {
                slot.transfer.SetText("Give X");
            }
        }
        else
        {
            if (slot.entry is BelongingBelongingsListEntry)
            {
                slot.transfer.SetHidden(false);
                slot.transfer.SetText("Take");
            }
            else if (slot.entry is StackBelongingsListEntry)
            {
                slot.transfer.SetHidden(false);
                slot.transfer.SetText("Take X");
            }
            else
            {
                slot.transfer.SetHidden(true);
            }
        }
    }

    /// <summary>
    /// Scroll list callback for rows past the end of entries. The null entry makes Transfer do
    /// nothing, and the toggles and button are hidden.
    /// </summary>
    private void DisplayBlankBelonging(int disp)
    {
        BelongingSlot slot = slots[disp];
        slot.entry = null;
        slot.icon.SetItem(null);
        slot.nameHoriz.SetObject(null);
        slot.name.SetText("");
        slot.name.SetWantsTooltips(false);
        slot.durability.SetColor(Color.clear);
        slot.buffs.SetText(null);
        slot.prestige.SetText("");
        slot.prestige.SetObject(null);
        if (slot.slot != null)
        {
            slot.slot.SetText(null);
        }

        if (slot.equipped != null)
        {
            slot.equipped.SetText("");
        }

        if (slot.junk != null)
        {
            slot.junk.SetHidden(true);
        }

        if (slot.salvage != null)
        {
            slot.salvage.SetHidden(true);
        }

        if (slot.force != null)
        {
            slot.force.SetHidden(true);
        }

        slot.transfer.SetHidden(true);
    }

    private void SlotsTooltip(UIWindowBehavior popup)
    {
        TextTooltipWindowContents.InstanceTooltip(popup, "Sort by Slot");
    }

    /// <summary>
    /// Stores the sort key in the belongings manager and swaps the header highlight. The "Slots"
    /// key also lets Refresh add placeholders for empty equipment slots.
    /// </summary>
    private void SortSlots()
    {
        Manager<BelongingsManager>.Instance.SetBelongingSort("Slots");
        slotHeader.SetActivated(true);
        prestigeHeader.SetActivated(false);
        Refresh();
    }

    private void PrestigeTooltip(UIWindowBehavior popup)
    {
        TextTooltipWindowContents.InstanceTooltip(popup, "Sort by Prestige");
    }

    /// <summary>
    /// Stores the "Prestige" sort key in the belongings manager and swaps the header highlight
    /// before rebuilding the list.
    /// </summary>
    private void SortPrestige()
    {
        Manager<BelongingsManager>.Instance.SetBelongingSort("Prestige");
        prestigeHeader.SetActivated(true);
        slotHeader.SetActivated(false);
        Refresh();
    }

    /// <summary>
    /// Must run before SetBelongings or Refresh because they use the widgets and tabs made here.
    /// The header widths follow the row widths below so the columns line up.
    /// </summary>
    public void BuildPanel(UILayoutBehavior parent, bool kingdom)
    {
        this.kingdom = kingdom;

        UILayoutBehavior vGroup = Manager<UIManager>.Instance.AddVerticalGroup(parent);
        vGroup.SetSpacing(6);
        vGroup.SetChildAlignment(TextAnchor.UpperCenter);

        UILayoutBehavior titleRow = Manager<UIManager>.Instance.AddHorizontalGroup(vGroup);
        title = (UILabelBehavior)Manager<UIManager>.Instance
            .AddLabel(titleRow, "")
            .SetFontStyle(FontStyles.Bold)
            .SetFontSize(20)
            .SetAlignment(TextAlignmentOptions.Center)
            .SetFontColor(ManagerBehavior.Instance.titleTextColor)
            .SetHeight(30)
            .SizeWidthToContent();

        panel = Manager<UIManager>.Instance.AddPanel(vGroup);
        // Makes the panel background fully opaque.
        panel.image.color = panel.image.color.WithAlpha(1);

        headerRow = Manager<UIManager>.Instance.AddHorizontalGroup(panel);
        headerRow.SetChildAlignment(TextAnchor.MiddleLeft);
        headerRow.SetSpacing(8);

        // The sortable slot header and its padding exist only in character mode, matching the slot
        // and icon columns of each row.
        if (!kingdom)
        {
            slotHeader = (UIClickableLabelBehavior)
                Manager<UIManager>.Instance.AddClickableLabel(headerRow, "Slot", SortSlots)
                    .SetActivated(Manager<BelongingsManager>.Instance.belongingsSort == "Slots")
                    .SetRaycastTarget(!kingdom)
                    .SetTooltipProvider(SlotsTooltip)
                    .SetWidth(30)
                    .SetActive(!kingdom);
            Manager<UIManager>.Instance.AddPadding(headerRow)
                .SetWidth(37);
        }

        UILayoutBehavior nameHoriz = Manager<UIManager>.Instance.AddHorizontalGroup(headerRow)
            .SetChildAlignment(TextAnchor.MiddleLeft);
        typeFilter = (UIIconButtonBehavior)Manager<UIManager>.Instance
            .AddIconButton(nameHoriz, null).SetWidth(20).SetHeight(20);
        typeFilter.SetIcon(ManagerBehavior.Instance.filterUISprite.texture);
        typeFilter.AddLeftClickHandler(ShowFilterType);
        Manager<UIManager>.Instance.AddLabel(nameHoriz, "Belonging")
            .SetFontColor(ManagerBehavior.Instance.headerTextColor)
            .SetAlignment(TextAlignmentOptions.Left)
            .SetWidth(228);
        buffFilter = (UIIconButtonBehavior)Manager<UIManager>.Instance
            .AddIconButton(nameHoriz, null).SetWidth(20).SetHeight(20);
        buffFilter.SetIcon(ManagerBehavior.Instance.filterUISprite.texture);
        buffFilter.AddLeftClickHandler(ShowFilterBuff);
        Manager<UIManager>.Instance.AddLabel(nameHoriz, "Buffs")
            .SetFontColor(ManagerBehavior.Instance.headerTextColor)
            .SetAlignment(TextAlignmentOptions.Right)
            .SetWidth(40);

        // In kingdom mode the Prestige header is a plain label, so that mode has no sort headers.
        if (kingdom)
        {
            Manager <UIManager>.Instance.AddLabel(headerRow, "Prestige")
                .SetFontColor(ManagerBehavior.Instance.headerTextColor)
                .SetAlignment(TextAlignmentOptions.Right)
                .SetOverflowMode(TextOverflowModes.Overflow)
                .SetWidth(57);
        }
        else
        {
            prestigeHeader = (UIClickableLabelBehavior)
                Manager<UIManager>.Instance.AddClickableLabel(headerRow, "Prestige", SortPrestige)
                    .SetActivated(Manager<BelongingsManager>.Instance.belongingsSort == "Prestige")
                    .SetAlignment(TextAlignmentOptions.Right)
                    .SetOverflowMode(TextOverflowModes.Overflow)
                    .SetRaycastTarget(!kingdom)
                    .SetTooltipProvider(PrestigeTooltip)
                    .SetWidth(57);
        }

        if (kingdom)
        {
            UILayoutBehavior junkRow = Manager<UIManager>.Instance.AddHorizontalGroup(headerRow)
                .SetChildAlignment(TextAnchor.MiddleLeft);
            // Cycling through the mixed state gives the three junk filter states; it starts Off,
            // which hides junk.
            junkFilter = (UIToggleBehavior)Manager<UIManager>.Instance
                .AddToggle(junkRow, ToggleJunkFilter)
                .SetCycleThroughMixed(true)
                .SetValue(UIToggleBehavior.Value.Off)
                .SetWidth(20)
                .SetHeight(20);
            Manager<UIManager>.Instance.AddLabel(junkRow, "Junk")
                .SetFontColor(ManagerBehavior.Instance.headerTextColor)
                .SetAlignment(TextAlignmentOptions.Left)
                .SetWidth(40);
            // The salvage column depends on this flow gate; the per-row toggle checks the same
            // gate so the columns stay aligned.
            if (Manager<FlowManager>.Instance.IsGateOpen("Oct.Flow.Salvage"))
            {
                Manager<UIManager>.Instance.AddLabel(headerRow, "Salvage")
                    .SetFontColor(ManagerBehavior.Instance.headerTextColor)
                    .SetAlignment(TextAlignmentOptions.Center)
                    .SetWidth(60);
            }
        }
        else
        {
            Manager<UIManager>.Instance.AddLabel(headerRow, "Prefer")
                .SetFontColor(ManagerBehavior.Instance.headerTextColor)
                .SetAlignment(TextAlignmentOptions.Center)
                .SetWidth(60);
        }

        Manager<UIManager>.Instance.AddLabel(headerRow, "Transfer")
            .SetFontColor(ManagerBehavior.Instance.headerTextColor)
            .SetAlignment(TextAlignmentOptions.Center)
            .SetWidth(100);
        Manager<UIManager>.Instance.AddHorizontalGroup(headerRow)
            .SetPadding(new RectOffset(8, 0, 0, 0));

        // Fits rows of 50 pixels into the scaled screen height minus 150. At a height of 1080 and
        // a scale of 1, (1080-150)/50 = 18.6 floors to 18. At 1440 the result is 25.8, which is
        // capped to 21.
        int count = Mathf.FloorToInt(Mathf.Min(DisplayedSlots,
            (Screen.height / Manager<SettingsManager>.Instance
                     .GetGlobalFloatValue("Oct.Settings.Global.Graphics.UIScale") - 150) / 50));

        if (!kingdom)
        {
            // Character mode gives up four rows to make room for the tab area below the list.
            count = count - 4;
        }

        displays = new UILayoutBehavior[count];
        slots = new BelongingSlot[count];

        // The scroll list shows count rows, filling them through DisplayBelonging and padding them
        // through DisplayBlankBelonging.
        slotsScroll = Manager<UIManager>.Instance.AddVerticalScrollList(panel, count,
            DisplayBelonging, DisplayBlankBelonging);

        for (int i = 0; i < count; i++)
        {
            BelongingSlot slot = new BelongingSlot();
            slot.row = Manager<UIManager>.Instance.AddHorizontalGroup(slotsScroll);
            slot.row.SetChildAlignment(TextAnchor.MiddleLeft);
            slot.row.SetSpacing(8);

            if (!kingdom)
            {
                slot.slot = (UILabelBehavior)Manager<UIManager>.Instance
                    .AddLabel(slot.row, "", true)
                    .SetFontColor(Color.white)
                    .SetAlignment(TextAlignmentOptions.Left)
                    .SetWidth(75)
                    .SetHeight(20);
            }

            slot.nameHoriz = (UILayoutBehavior)Manager<UIManager>.Instance.AddHorizontalGroup(slot.row)
                .SetChildAlignment(TextAnchor.MiddleLeft)
                .SetTooltipProvider(SlotTooltipProvider);
            slot.icon = (UIItemIconBehavior)Manager<UIManager>.Instance.
                AddItemIcon(slot.nameHoriz, null)
                .SetEffectScale(0.75f).EnableUpperText(false).EnableLowerText(false)
                .SetWidth(28).SetHeight(28);
            slot.name = (UILabelBehavior)Manager<UIManager>.Instance
                .AddLabel(slot.nameHoriz, "", true)
                .SetAlignment(TextAlignmentOptions.Left)
                .SetWidth(230)
                .SetHeight(20);
            slot.durability = (UIImageBehavior)Manager<UIManager>.Instance
                .AddImage(slot.nameHoriz, Manager<AssetManager>.Instance.durabilityIconTexture)
                .SetWidth(32).SetHeight(18)
                .SetActive(false);
            if (!kingdom)
            {
                slot.equipped = (UILabelBehavior)Manager<UIManager>.Instance
                    .AddLabel(slot.nameHoriz, "", true)
                    .SetAlignment(TextAlignmentOptions.Right)
                    .SetFontColor(new Color(0.8f, 0.8f, 0.8f))
                    .SetWidth(16)
                    .SetHeight(20)
                    .SetActive(false);
            }

            slot.buffs = (UILabelBehavior)Manager<UIManager>.Instance
                .AddLabel(slot.nameHoriz, "", true)
                .SetAlignment(TextAlignmentOptions.Right)
                .SetOverflowMode(TextOverflowModes.Overflow)
                .SetWidth(50)
                .SetHeight(20);
            slot.prestige = (UILabelBehavior)Manager<UIManager>.Instance
                .AddLabel(slot.row, "", true)
                .SetAlignment(TextAlignmentOptions.Right)
                .SetWidth(57)
                .SetHeight(20)
                .SetTooltipProvider(PrestigeTooltipProvider);

            // A per-iteration copy, so each transfer lambda captures its own row index instead of
            // the shared loop variable.
            int disp = i;

            if (kingdom)
            {
                UILayoutBehavior junkRow = (UILayoutBehavior)Manager<UIManager>.Instance.AddHorizontalGroup(slot.row)
                    .SetChildAlignment(TextAnchor.MiddleCenter).SetWidth(60);
                slot.junk = Manager<UIManager>.Instance.AddToggle(junkRow, ToggleJunk);
                if (Manager<FlowManager>.Instance.IsGateOpen("Oct.Flow.Salvage"))
                {
                    UILayoutBehavior salvageRow = (UILayoutBehavior)Manager < UIManager>.Instance.AddHorizontalGroup(slot.row)
                        .SetChildAlignment(TextAnchor.MiddleCenter).SetWidth(60);
                    slot.salvage = Manager<UIManager>.Instance.AddToggle(salvageRow, ToggleSalvage);
                }
            }
            else
            {
                UILayoutBehavior forceRow = (UILayoutBehavior)Manager<UIManager>.Instance.AddHorizontalGroup(slot.row)
                    .SetChildAlignment(TextAnchor.MiddleCenter).SetWidth(60);
                slot.force = Manager<UIManager>.Instance.AddToggle(forceRow, ToggleForce);
            }

            // The initial label is replaced by DisplayBelonging on each redraw.
            slot.transfer = (UIButtonBehavior)Manager<UIManager>.Instance.AddButton(slot.row, kingdom ? "Give" : "Take")
                .SetAlignment(TextAlignmentOptions.Center).SetWidth(100);
            slot.transfer.AddLeftClickHandler(() => { Transfer(disp); });

            displays[i] = slot.row;
            slots[i] = slot;
        }

        // Character mode adds three tab buttons and three stacked tab windows. SetCharacterTab
        // shows one window at a time, starting with Prestige to match the default of characterTab.
        if (!kingdom)
        {
            UILayoutBehavior subrow = (UILayoutBehavior)Manager<UIManager>.Instance.AddHorizontalGroup(vGroup)
                .SetChildAlignment(TextAnchor.UpperLeft)
                .SetSpacing(6).SetWidth(406);

            UILayoutBehavior tabButtons = Manager<UIManager>.Instance.AddVerticalGroup(subrow);
            prestigeButton = (UIButtonBehavior)Manager<UIManager>.Instance
                .AddButton(tabButtons, "Prestige", () => { SetCharacterTab("Prestige"); }).SetWidth(100);
            overviewButton = (UIButtonBehavior)Manager<UIManager>.Instance
                .AddButton(tabButtons, "Overview", () => { SetCharacterTab("Overview"); }).SetWidth(100);
            jobsButton = (UIButtonBehavior)Manager<UIManager>.Instance
                .AddButton(tabButtons, "Jobs", () => { SetCharacterTab("Jobs"); }).SetWidth(100);

            UILayoutBehavior tabFrame = Manager<UIManager>.Instance.AddVerticalGroup(subrow);

            {
                UIWindowBehavior tab = (UIWindowBehavior)Manager<UIManager>.Instance.AddWindow(tabFrame)
                    .SetColor(Color.clear)
                    .SetPadding(new RectOffset());
                prestigeTab = tab.InstanceContents<UICharacterPrestigeTabWindowContents>();
                // The list above already shows the belongings, so the prestige tab leaves them
                // out.
                prestigeTab.SetShowBelongings(false);
                prestigeTab.SetTargetWidth(390);
                prestigeTab.SetTargetHeight(135);
            }

            {
                UIWindowBehavior tab = (UIWindowBehavior)Manager<UIManager>.Instance.AddWindow(tabFrame)
                    .SetColor(Color.clear)
                    .SetPadding(new RectOffset());
                overviewTab = tab.InstanceContents<UICharacterOverviewTabWindowContents>();
                overviewTab.SetTargetWidth(390);
                overviewTab.SetTargetHeight(135);
            }

            {
                UIWindowBehavior tab = (UIWindowBehavior)Manager<UIManager>.Instance.AddWindow(tabFrame)
                    .SetColor(Color.clear)
                    .SetPadding(new RectOffset());
                jobsTab = tab.InstanceContents<UICharacterJobsTabWindowContents>();
                jobsTab.SetTargetWidth(390);
                jobsTab.SetTargetHeight(135);
            }

            SetCharacterTab("Prestige");
        }
    }

    /**
     * Updates the belonging lists.
     */
    public void Refresh()
    {
        // The tabs exist only in character mode.
        if (!kingdom)
        {
            prestigeTab.Refresh();
            overviewTab.Refresh();
            jobsTab.Refresh();
        }

        // This pawn values every entry, so both panels of a window rank items by the same
        // character.
        Pawn pawn = contents.character.pawn;
        // Quantities go back to zero so each stack can be summed again from the current
        // belongings.
        foreach (KeyValuePair<StackedItemType, StackBelongingsListEntry> entry in stackEntries)
        {
            entry.Value.ResetQuantity();
        }

        // slotEntries is rebuilt from scratch, but belongingEntries keeps its entry objects.
        entries.Clear();
        slotEntries.Clear();

        foreach (BelongingFacet belonging in this.belongings.belongings)
        {
            // Skips belongings that are not assignable and those for rent; the type filter applies
            // to every kind.
            if (belonging.IsAssignable(null) && !belonging.forRent)
            {
                if (filteredType == null || belonging.GetType() == filteredType)
                {
                    // Character mode skips belongings whose parent has the same owner, so nested
                    // belongings appear only through their parent. Kingdom mode lists them all.
                    if (this.kingdom || belonging.parent == null || belonging.owner != belonging.parent.owner)
                    {
                        ItemBelongingFacet itemFacet = belonging as ItemBelongingFacet;

                        if (itemFacet != null)
                        {
                            // Partial items never appear. The slot filter drops items in any other
                            // slot, and items with no slot at all.
                            if (itemFacet.item.partial || (filteredSlot != null &&
                                                           itemFacet.item.type.definition.equipmentSlot !=
                                                           filteredSlot))
                            {
                                continue;
                            }

                            if (kingdom)
                            {
                                // Filter according to junk state if in the kingdom
                                if (junkFilter.value == UIToggleBehavior.Value.On)
                                {
                                    if (!itemFacet.item.junk) continue;
                                }
                                else if (junkFilter.value == UIToggleBehavior.Value.Off)
                                {
                                    if (itemFacet.item.junk) continue;
                                }
                            }

                            // All instances of a stacked type merge into one entry. Stacks carry
                            // no buffs, so any buff filter removes them.
                            StackedItemType stackedType = itemFacet.item.type.definition as StackedItemType;
                            if (stackedType != null)
                            {
                                if (filteredBuff != null)
                                {
                                    continue;
                                }

                                StackedItem instance = itemFacet.item as StackedItem;

                            	// A new entry is created with its quantity and added at once. A
                            	// cached entry at zero is being seen for the first time this
                            	// refresh, so it is revalued and re-added. For example, stacks of
                            	// 5 and 3 of one type give one entry of 8.
                            	stackEntries.TryGetValue(stackedType, out var stackEntry);
                                if (stackEntry == null)
                                {
                                    stackEntry = new StackBelongingsListEntry(stackedType,
                                        pawn.GetValuation(stackedType));
                                    stackEntry.DeltaQuantity(instance.instances.Count);
                                    stackEntries.Add(stackedType, stackEntry);
                                    entries.Add(stackEntry);
                                    continue;
                                }
                                else if (stackEntry.quantity == 0)
                                {
                                    stackEntry.UpdateValuation(pawn.GetValuation(stackedType));
                                    entries.Add(stackEntry);
                                }

                                stackEntry.DeltaQuantity(instance.instances.Count);

                                continue;
                            }

                            InstancedItem instancedItem = itemFacet.item as InstancedItem;
                            // With a buff filter set, an instanced item stays only if one of its
                            // buffs uses the chosen definition.
                            if (instancedItem != null && filteredBuff != null)
                            {
                                if (instancedItem.buffs == null) continue;
                                bool found = false;
                                foreach (InstancedItemBuff buff in instancedItem.buffs)
                                {
                                    if (buff.definition == filteredBuff)
                                    {
                                        found = true;
                                        break;
                                    }
                                }

                                if (!found) continue;
                            }
                        }
                        else
                        {
                            // Non-item belongings have no buffs or junk flag, so the buff filter
                            // and the junk-only state both drop them.
                            if (filteredBuff != null) continue;
                            if (kingdom && junkFilter.value == UIToggleBehavior.Value.On) continue;
                        }

                        // A cached entry gets its valuation refreshed and its slot label cleared;
                        // the slot pass below labels it again if it wins a slot.
                        belongingEntries.TryGetValue(belonging, out var entry);
                        if (entry == null)
                        {
                            entry = new BelongingBelongingsListEntry(belonging,
                                pawn.GetValuation(belonging.GetValuable(), false));
                            belongingEntries.Add(belonging, entry);
                        }
                        else
                        {
                            entry.UpdateValuation(pawn.GetValuation(belonging.GetValuable(), false));
                            entry.slot = null;
                        }

                        // Each equipment slot keeps the item with the highest BelongingSlotScore;
                        // on a tie, the item seen first stays.
                        if (!kingdom && itemFacet != null)
                        {
                            string equipSlot = itemFacet.item.type.definition.equipmentSlot;
                            if (equipSlot != null)
                            {
                                if (slotEntries.TryGetValue(equipSlot, out var existing))
                                {
                                    var existingBelonging = existing as BelongingBelongingsListEntry;
                                    if (existingBelonging != null)
                                    {
                                        if (BelongingSlotScore(itemFacet) >
                                            BelongingSlotScore(existingBelonging.belonging as ItemBelongingFacet))
                                        {
                                            slotEntries[equipSlot] = entry;
                                        }
                                    }
                                    else
                                    {
                                        slotEntries[equipSlot] = entry;
                                    }
                                }
                                else
                                {
                                    slotEntries[equipSlot] = entry;
                                }
                            }
                        }

                        entries.Add(entry);
                    }
                }
            }
        }

        // Labels the winning item of each slot, and adds placeholders for empty slots only when
        // sorting by slots with no filter to a belonging type other than items.
        if (!kingdom)
        {
            bool scl = true;
            if (Manager<BelongingsManager>.Instance.belongingsSort != "Slots") scl = false;
            // hide listing slots when only listing one belonging type
            if (filteredType != null && filteredType != typeof(ItemBelongingFacet)) scl = false;
            // add equipment slots which don't have items in them
            foreach (CharacterEquipmentSlot slot in Manager<CharacterManager>.Instance.equipmentSlots)
            {
                if (slot.belongings)
                {
                    // A slot filter limits the labels and placeholders to that one slot.
                    if (filteredSlot == null || filteredSlot == slot.name)
                    {
                        if (!slotEntries.TryGetValue(slot.name, out var entry))
                        {
                            // Slots that already have an item are still labelled when placeholders
                            // are turned off.
                            if (!scl) continue;
                            entry = new SlotBelongingsListEntry(0);
                            slotEntries[slot.name] = entry;
                            entries.Add(entry);
                        }

                        entry.slot = slot.name;
                    }
                }
            }
        }

        // Sorts in descending order of each entry's sort value.
        entries.Sort((entry1, entry2) => entry2.GetSort().CompareTo(entry1.GetSort()));

        // Passes the new count to the scroll list, which then calls the display callbacks for the
        // visible rows.
        slotsScroll.Refresh(entries.Count);
    }

    /// <summary>
    /// Score used to choose the item shown for an equipment slot. A preferred item returns the
    /// largest float so it beats any prestige; any other item scores by its prestige.
    /// </summary>
    private float BelongingSlotScore(ItemBelongingFacet slotBel)
    {
        if (slotBel.forceEquip) return System.Single.MaxValue;
        return slotBel.GetPrestige(null, false);
    }
}
