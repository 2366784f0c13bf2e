/*
 * Builds a food-and-drink management table for the player's faction. Start lays out a header and a
 * fixed number of row slots inside a vertical scroll list. RebuildEdibles then gathers the food
 * stacks the faction owns into one entry per item type, and Refresh hands the entry count to the
 * scroll list. The scroll list calls DisplayEdible for rows that have an entry and
 * DisplayBlankEdible for empty ones, and each row control stores its entry index. The toggle,
 * button and slider handlers read that index from the current UI element, write the changed rule
 * or markup back to the faction, and some of them call Refresh to redraw.
 */
using System;
using System.Collections.Generic;
using Pixelplacement;
using TMPro;
using UnityEngine;
using UnityEngine.Events;

public class UIFoodListWindowContents : UIWindowContents
{
    #region Attributes

    /// <summary>
    /// Maps each item type to its position in edibles, so AddEdible can merge several stacks of the
    /// same type into one entry.
    /// </summary>
    private Dictionary<IItemType, int> stackEntries = new Dictionary<IItemType, int>();
    /// <summary>
    /// Holds one entry per food type with its total count. Row indices stored on UI elements point
    /// into this list, so it must keep its order between a display pass and the event that reads
    /// the index.
    /// </summary>
    private List<Edible> edibles = new List<Edible>();

    /// <summary>
    /// Upper bound on visible rows; Start may create fewer rows on short screens.
    /// </summary>
    private static int DisplayedSlots = 21;
    private UIVerticalScrollList slotsScroll;
    /// <summary>
    /// Parallel arrays indexed by display slot and sized in Start; slots holds the per-row controls
    /// that DisplayEdible fills.
    /// </summary>
    private UILayoutBehavior[] displays;
    private EdibleSlot[] slots;

    #endregion

    #region Entries

    /// <summary>
    /// Adds available units of a type. If the type already has an entry, that entry's count grows;
    /// otherwise a new entry is appended and its index is recorded. Example: two stacks of the same
    /// type with 5 and 3 instances give one entry with available 8.
    /// </summary>
    private void AddEdible(IItemType type, int available)
    {
        if (stackEntries.TryGetValue(type, out int entryIndex))
        {
            Edible entry = edibles[entryIndex];
            entry.available += available;
            // The modified entry is stored back at the same index.
            edibles[entryIndex] = entry;
        }
        else
        {
            Edible newEntry = new Edible();
            newEntry.type = type;
            newEntry.available += available;
            edibles.Add(newEntry);
            // The new entry is last, so its index is Count - 1.
            stackEntries[type] = edibles.Count - 1;
        }
    }

    /// <summary>
    /// Refills edibles from the player faction's belongings; with no player faction the list is
    /// left empty.
    /// </summary>
    private void RebuildEdibles()
    {
        edibles.Clear();

        if (Manager<FactionManager>.Instance.playerFaction != null)
        {
            foreach (BelongingFacet belonging in Manager<FactionManager>.Instance.playerFaction.belongings.belongings)
            {
                if (belonging is ItemBelongingFacet itemBelonging)
                {
                    // Skips partial items and items not held in an actor.
                    if (!itemBelonging.item.partial && itemBelonging.item.inActor != null)
                    {
                        ItemCategory category = itemBelonging.item.type.definition.category;

                        // Only stacked items whose definition is a stacked food type are counted,
                        // and each contributes its number of instances.
                        if (itemBelonging.item is StackedItem stackedItem && itemBelonging.item.type.definition is StackedFoodItemType stackedFoodItemType)
                        {
                            int count = stackedItem.instances.Count;
                            bool saleStack = itemBelonging.item.forSale;

                            AddEdible(itemBelonging.item.type, count);
                        }
                    }
                }
            }
        }

        // Orders entries by Value() descending and, on equal values, by name in reverse order,
        // since both comparisons put b against a. Doubling the value comparison lets it outweigh
        // the name comparison when each returns -1, 0 or 1. For example, a higher-valued a gives
        // -2 plus at most 1, so a stays first.
        edibles.Sort((a, b) => ((b.Value().CompareTo(a.Value()) * 2) + b.type.definition.GetName().CompareTo(a.type.definition.GetName())));
    }

    #endregion

    #region Display

    /// <summary>
    /// Fills display slot disp from edibles[index], pulling rules, permissions, cooking, sale and
    /// markup settings from the player faction. Interactive controls get SetIndex(index) so the
    /// handlers in the Events region can find this entry again.
    /// </summary>
    private void DisplayEdible(int disp, int index)
    {
        EdibleSlot slot = slots[disp];
        Edible edible = edibles[index];
        Faction factionData = Manager<FactionManager>.Instance.playerFaction;

        float value = 0f;
        float markupVal = 1f;

        //------------

        slot.icon.SetTexture(edible.type.GetIcon());
        slot.icon.SetColor(edible.type.GetIconColor());
        slot.icon.SetShadowColor(Color.clear);

        slot.name.SetText(edible.type.GetName()).SetObject(edible.type);

        slot.available.SetText(edible.available.ToString());

        //------------

        Rules itemRules = factionData.GetItemRules(edible.type);

        // The rules button appears only when the faction has rules set for the type, and its label
        // is the rules' text.
        if (itemRules.rules != null)
        {
            slot.rules.SetHidden(false).SetText(itemRules.ToString()).SetIndex(index); ;
        }
        else
        {
            slot.rules.SetHidden(true);
        }

        // Each title toggle shows whether that title may use this item.
        slot.nobles.SetValue(factionData.GetTitleItemRules(PawnTitleType.Noble, edible.type).allowed).SetHidden(false).SetIndex(index);
        slot.serfs.SetValue(factionData.GetTitleItemRules(PawnTitleType.Serf, edible.type).allowed).SetHidden(false).SetIndex(index);
        slot.prisoners.SetValue(factionData.GetTitleItemRules(PawnTitleType.Prisoner, edible.type).allowed).SetHidden(false).SetIndex(index);

        //------------

        bool cookable = false;

        // The cook toggle is hidden for types that are not cookable stacked food, but it still
        // carries the faction's stored setting.
        if (edible.type.definition is StackedFoodItemType stackedFood)
        {
            cookable = stackedFood.cookable;
        }

        bool canCook = factionData.GetCookItemRules(edible.type).allowed;

        slot.canCook.SetValue(canCook).SetHidden(!cookable).SetIndex(index);

        //------------

        bool forSale = factionData.GetSellItemRules(edible.type).allowed;

        slot.forSale.SetValue(forSale).SetHidden(false).SetIndex(index);

        //------------

        if (edible.type.definition is StackedItemType stackedType)
        {
            // Per-unit value: the definition's value spread over its stack limit.
            value = stackedType.value / stackedType.stackLimit;
        }

        slot.value.SetText(value.ToString("0.00") + "c");

        markupVal = factionData.GetItemMarkup(edible.type);

        // While the user drags this slider, the redraw leaves it alone so the value under the
        // pointer is not overwritten. Otherwise the slider is hidden when the item is not for
        // sale.
        if (Manager<UIManager>.Instance.draggingElement != slot.markupSlider)
        {
            slot.markupSlider.SetHidden(!forSale).SetValue(markupVal).SetIndex(index);
        }

        //------------

        if (forSale)
        {
            float price = value * markupVal;
            string markupString = null;
            // Because price is value times markup, this reduces to (markupVal - 1) * 100 when
            // value is nonzero. Example: markup 1.3 gives 30, which uses preferenceColors[1];
            // markup 0.7 gives -30, which uses preferenceColors[3].
            int markupValInt = Mathf.RoundToInt(((price / value) - 1f) * 100f);

            // Bands: above 50 uses color 0, 25 to 50 uses color 1, 1 to 24 uses color 2, below -50
            // uses color 4, -50 to -25 uses color 3, and -24 to 0 uses color 2. Only positive
            // values get a plus sign.
            if (markupValInt > 50)
            {
                markupString = UIManager.ColorText("+" + markupValInt + "%", ManagerBehavior.Instance.preferenceColors[0]);
            }
            else if (markupValInt >= 25)
            {
                markupString = UIManager.ColorText("+" + markupValInt + "%", ManagerBehavior.Instance.preferenceColors[1]);
            }
            else if (markupValInt > 0)
            {
                markupString = UIManager.ColorText("+" + markupValInt + "%", ManagerBehavior.Instance.preferenceColors[2]);
            }
            else if (markupValInt < -50)
            {
                markupString = UIManager.ColorText(markupValInt + "%", ManagerBehavior.Instance.preferenceColors[4]);
            }
            else if (markupValInt <= -25)
            {
                markupString = UIManager.ColorText(markupValInt + "%", ManagerBehavior.Instance.preferenceColors[3]);
            }
            else
            {
                markupString = UIManager.ColorText(markupValInt + "%", ManagerBehavior.Instance.preferenceColors[2]);
            }

            //--------

            slot.markup.SetText(markupString);
            slot.price.SetText((value * markupVal).ToString("0.00") + "c");
        }
        else
        {
            // Items not for sale show no markup or price.
            slot.markup.SetText(null);
            slot.price.SetText(null);
        }
    }

    /// <summary>
    /// Clears a display slot that has no entry behind it and hides its controls.
    /// </summary>
    private void DisplayBlankEdible(int disp)
    {
        EdibleSlot slot = slots[disp];

        slot.icon.SetTexture(null);
        slot.name.SetText(null).SetObject(null);
        slot.available.SetText(null);
        slot.rules.SetHidden(true);
        slot.nobles.SetHidden(true);
        slot.serfs.SetHidden(true);
        slot.prisoners.SetHidden(true);
        slot.canCook.SetHidden(true);
        slot.forSale.SetHidden(true);
        // Index -1 makes SetMarkup ignore any change coming from this hidden slider.
        slot.markupSlider.SetValue(1f).SetHidden(true).SetIndex(-1);
        slot.markup.SetText(null);
        slot.price.SetText(null);
    }

    #endregion

    #region Events

    /// <summary>
    /// Opens a rules popout anchored to the clicked button, for the entry whose index that button
    /// holds.
    /// </summary>
    public void SetRules()
    {
        Edible edible = edibles[UIElementBehavior.current.index];
        UIRulesWindowContents content = Manager<UIManager>.Instance.AddPopoutWindow(UIElementBehavior.current).InstanceContents<UIRulesWindowContents>();

        content.SetTitle(edible.type.GetName());
        content.SetRules(Manager<FactionManager>.Instance.playerFaction.GetItemRules(edible.type));
    }

    /// <summary>
    /// Tooltip for the rules button, showing the same rules text the button displays.
    /// </summary>
    public void RulesTooltip(UIWindowBehavior popup)
    {
        Edible edible = edibles[UIElementBehavior.current.index];

        TextTooltipWindowContents.InstanceTooltip(popup, Manager<FactionManager>.Instance.playerFaction.GetItemRules(edible.type).ToString());
    }

    /// <summary>
    /// Shared by the three title toggles; the toggle's object, set in Start, says which title the
    /// change applies to. The rule is fetched, its allowed flag is set from the toggle, and it is
    /// stored back.
    /// </summary>
    public void SetAllowed(UIToggleBehavior.Value value)
    {
        Edible edible = edibles[UIElementBehavior.current.index];
        PawnTitleType title = (PawnTitleType)UIElementBehavior.current.obj;
        Rules rules = Manager<FactionManager>.Instance.playerFaction.GetTitleItemRules(title, edible.type);

        rules.allowed = value == UIToggleBehavior.Value.On;
        Manager<FactionManager>.Instance.playerFaction.SetTitleItemRules(title, edible.type, rules);
    }

    public void SetCanCook(UIToggleBehavior.Value value)
    {
        Edible edible = edibles[UIElementBehavior.current.index];
        Rules rules = Manager<FactionManager>.Instance.playerFaction.GetCookItemRules(edible.type);

        rules.allowed = value == UIToggleBehavior.Value.On;
        Manager<FactionManager>.Instance.playerFaction.SetCookItemRules(edible.type, rules);
    }

    /// <summary>
    /// Refreshes afterwards because sale status decides whether the markup slider, markup and price
    /// are shown.
    /// </summary>
    public void SetForSale(UIToggleBehavior.Value value)
    {
        Edible edible = edibles[UIElementBehavior.current.index];
        Rules rules = Manager<FactionManager>.Instance.playerFaction.GetSellItemRules(edible.type);

        rules.allowed = value == UIToggleBehavior.Value.On;
        Manager<FactionManager>.Instance.playerFaction.SetSellItemRules(edible.type, rules);

        Refresh();
    }

    /// <summary>
    /// Snaps a markup to the nearest multiple of 0.05. Example: 1.37 becomes round(27.4) = 27, and
    /// 27 times 0.05 = 1.35.
    /// </summary>
    public float RoundMarkup(float value)
    {
        return Mathf.Round(value * 20f) * 0.05f;
    }

    /// <summary>
    /// Stores the markup for the entry behind the current slider; blank slots (index -1) and
    /// non-stacked types are ignored.
    /// </summary>
    public void SetMarkup(float value)
    {
        if (UIElementBehavior.current.index != -1)
        {
            Edible edible = edibles[UIElementBehavior.current.index];
            StackedItemType type = edible.type.definition as StackedItemType;

            //-----------

            if (type != null)
            {
                Manager<FactionManager>.Instance.playerFaction.SetItemMarkup(edible.type, value);

                //-----------

                Refresh();
            }
        }
    }

    /// <summary>
    /// Wired to both the slider's value-changed and done-changing events, so the stored markup
    /// follows the drag in 0.05 steps.
    /// </summary>
    private void OnChangeMarkup(float value)
    {
        SetMarkup(RoundMarkup(value));
    }

    #endregion

    #region Events

    /// <summary>
    /// Restores the faction's default food permissions and redraws the rows.
    /// </summary>
    private void Reset()
    {
        Manager<FactionManager>.Instance.playerFaction.SetDefaultFoodPermissions();
        Refresh();
    }

    #endregion

    #region Tooltips

    /// <summary>
    /// Shows an item tooltip when the hovered element's object is an item type, as set on name
    /// labels in DisplayEdible; blank rows hold null and show nothing.
    /// </summary>
    private void EntryTooltipProvider(UIWindowBehavior popup)
    {
        if (Manager<UIManager>.Instance.tooltipElement.obj is IItemType type)
        {
            UIItemWindowContents.InstanceTooltip(popup, type);
        }
    }

    #endregion

    #region Update

    /// <summary>
    /// Builds the title, header, rows and buttons, then collects the entries and draws them. The
    /// list is gathered only here; later Refresh calls redraw the same list.
    /// </summary>
    protected override void Start()
    {
        base.Start();

        window.SetChildAlignment(TextAnchor.MiddleCenter);
        window.SetSpacing(6f);
        window.SetColor(Color.clear);

        //------------

        Manager<UIManager>.Instance.AddPadding(window).SetHeight(64f);
        Manager<UIManager>.Instance.AddLabel(window, "Food And Drink").SetFontStyle(FontStyles.Bold | FontStyles.SmallCaps).SetFont(ManagerBehavior.Instance.texturina).SetMaterial(ManagerBehavior.Instance.texturinaSemiBold).SetFontSize(30f).SetAlignment(TextAlignmentOptions.Center).SizeWidthToContent().SizeHeightToContent();

        //------------

        UIWindowBehavior inventory = Manager<UIManager>.Instance.AddWindow(window);

        inventory.SetSprite(ToolsUIAssets.Instance.window);
        inventory.SetPadding(new RectOffset(36, 36, 36, 36));

        //------------

        UILayoutBehavior header = Manager<UIManager>.Instance.AddHorizontalGroup(inventory);

        header.SetChildAlignment(TextAnchor.MiddleLeft);
        header.SetSpacing(8f);

        Manager<UIManager>.Instance.AddPadding(header).SetWidth(20f);
        Manager<UIManager>.Instance.AddLabel(header, "Type").SetFontColor(ManagerBehavior.Instance.headerTextColor).SetAlignment(TextAlignmentOptions.Left).SetWidth(230f);
        Manager<UIManager>.Instance.AddLabel(header, "Count").SetFontColor(ManagerBehavior.Instance.headerTextColor).SetAlignment(TextAlignmentOptions.Right).SetWidth(50f);
        Manager<UIManager>.Instance.AddLabel(header, "Rules").SetFontColor(ManagerBehavior.Instance.headerTextColor).SetAlignment(TextAlignmentOptions.Center).SetOverflowMode(TextOverflowModes.Overflow).SetWidth(65f);
        Manager<UIManager>.Instance.AddLabel(header, "Nobles").SetFontColor(ManagerBehavior.Instance.headerTextColor).SetAlignment(TextAlignmentOptions.Center).SetOverflowMode(TextOverflowModes.Overflow).SetWidth(65f);
        Manager<UIManager>.Instance.AddLabel(header, "Serfs").SetFontColor(ManagerBehavior.Instance.headerTextColor).SetAlignment(TextAlignmentOptions.Center).SetOverflowMode(TextOverflowModes.Overflow).SetWidth(65f);
        Manager<UIManager>.Instance.AddLabel(header, "Prisoners").SetFontColor(ManagerBehavior.Instance.headerTextColor).SetAlignment(TextAlignmentOptions.Center).SetOverflowMode(TextOverflowModes.Overflow).SetWidth(65f);
        Manager<UIManager>.Instance.AddLabel(header, "Cook").SetFontColor(ManagerBehavior.Instance.headerTextColor).SetAlignment(TextAlignmentOptions.Center).SetOverflowMode(TextOverflowModes.Overflow).SetWidth(65f);
        Manager<UIManager>.Instance.AddLabel(header, "Sell").SetFontColor(ManagerBehavior.Instance.headerTextColor).SetAlignment(TextAlignmentOptions.Center).SetOverflowMode(TextOverflowModes.Overflow).SetWidth(65f);
        Manager<UIManager>.Instance.AddLabel(header, "Value").SetFontColor(ManagerBehavior.Instance.headerTextColor).SetAlignment(TextAlignmentOptions.Right).SetWidth(50f);
        Manager<UIManager>.Instance.AddLabel(header, "Markup").SetFontColor(ManagerBehavior.Instance.headerTextColor).SetAlignment(TextAlignmentOptions.Center).SetWidth(100f);
        Manager<UIManager>.Instance.AddLabel(header, "Price").SetFontColor(ManagerBehavior.Instance.headerTextColor).SetAlignment(TextAlignmentOptions.Right).SetWidth(100f);
        Manager<UIManager>.Instance.AddHorizontalGroup(header).SetPadding(new RectOffset(8, 0, 0, 0));

        //------------

        int displayedSlots = Mathf.FloorToInt(Mathf.Min(DisplayedSlots, ((Screen.height / Manager<SettingsManager>.Instance.GetGlobalFloatValue("Oct.Settings.Global.Graphics.UIScale")) - 150f) / 50f));

        //------------

        displays = new UILayoutBehavior[displayedSlots];
        // The row count comes from the screen height divided by the UI scale, minus 150, at 50 per
        // row, capped at DisplayedSlots and rounded down. Example: height 1080 at scale 1 gives
        // (1080 - 150) / 50 = 18.6, so 18 rows; height 1440 gives 25.8, capped to 21.
        slots = new EdibleSlot[displayedSlots];

        //------------

        slotsScroll = Manager<UIManager>.Instance.AddVerticalScrollList(inventory, displayedSlots, DisplayEdible, DisplayBlankEdible);

        UILayoutBehavior row;
        EdibleSlot newSlot;

        // Each iteration builds one row of controls in the same column order as the header and
        // records it in both arrays.
        for (int i = 0; i < displayedSlots; i++)
        {
            newSlot = new EdibleSlot();

            //-----------

            newSlot.row = Manager<UIManager>.Instance.AddHorizontalGroup(slotsScroll);
            newSlot.row.SetChildAlignment(TextAnchor.MiddleLeft);
            newSlot.row.SetSpacing(8f);

            //---------------------------------

            newSlot.nameHoriz = Manager<UIManager>.Instance.AddHorizontalGroup(newSlot.row).SetChildAlignment(TextAnchor.MiddleLeft);

            newSlot.icon = (UIItemIconBehavior)Manager<UIManager>.Instance.AddItemIcon(newSlot.nameHoriz, null).SetEffectScale(0.75f).EnableUpperText(false).EnableLowerText(false).SetWidth(28f).SetHeight(28f);
            newSlot.name = (UILabelBehavior)Manager<UIManager>.Instance.AddLabel(newSlot.nameHoriz, "", true).SetAlignment(TextAlignmentOptions.Left).SetWidth(230f).SetHeight(20f);
            // The tooltip reads the object that DisplayEdible assigns to the name label.
            newSlot.name.SetTooltipProvider(EntryTooltipProvider);

            //---------------------------------

            newSlot.available = (UILabelBehavior)Manager<UIManager>.Instance.AddLabel(newSlot.row, "").SetAlignment(TextAlignmentOptions.Right).SetWidth(50f).SetHeight(20f);

            //---------------------------------

            newSlot.rules = (UIButtonBehavior)Manager<UIManager>.Instance.AddButton(newSlot.row, null, SetRules).SetOverflowMode(TextOverflowModes.Ellipsis).SetWidth(65f).SetTooltipProvider(RulesTooltip);

            // The title stored as each toggle's object is what SetAllowed casts back to
            // PawnTitleType.
            newSlot.nobles = (UIToggleBehavior)Manager<UIManager>.Instance.AddToggle(Manager<UIManager>.Instance.AddCenteredLayout(newSlot.row, 65f), SetAllowed).SetObject(PawnTitleType.Noble);
            newSlot.serfs = (UIToggleBehavior)Manager<UIManager>.Instance.AddToggle(Manager<UIManager>.Instance.AddCenteredLayout(newSlot.row, 65f), SetAllowed).SetObject(PawnTitleType.Serf);
            newSlot.prisoners = (UIToggleBehavior)Manager<UIManager>.Instance.AddToggle(Manager<UIManager>.Instance.AddCenteredLayout(newSlot.row, 65f), SetAllowed).SetObject(PawnTitleType.Prisoner);

            newSlot.canCook = Manager<UIManager>.Instance.AddToggle(Manager<UIManager>.Instance.AddCenteredLayout(newSlot.row, 65f), SetCanCook);
            newSlot.forSale = Manager<UIManager>.Instance.AddToggle(Manager<UIManager>.Instance.AddCenteredLayout(newSlot.row, 65f), SetForSale);

            newSlot.value = (UILabelBehavior)Manager<UIManager>.Instance.AddLabel(newSlot.row, "").SetAlignment(TextAlignmentOptions.Right).SetFontColor(ManagerBehavior.Instance.valueColor).SetWidth(50f).SetHeight(20f);

            UILayoutBehavior markupHoriz = Manager<UIManager>.Instance.AddHorizontalGroup(newSlot.row).SetChildAlignment(TextAnchor.MiddleLeft);

            // The slider's 0 to 2 range is the markup multiplier, where 1 leaves the price equal
            // to the value.
            newSlot.markupSlider = (UISliderBehavior)Manager<UIManager>.Instance.AddSlider(markupHoriz).AddValueChangedHandler(OnChangeMarkup).AddDoneChangingHandler(OnChangeMarkup).SetMinValue(0f).SetMaxValue(2f).SetWidth(100f);
            newSlot.markup = (UILabelBehavior)Manager<UIManager>.Instance.AddLabel(markupHoriz, "").SetAlignment(TextAlignmentOptions.Center).SetWidth(50f).SetHeight(20f);

            newSlot.price = (UILabelBehavior)Manager<UIManager>.Instance.AddLabel(newSlot.row, "").SetAlignment(TextAlignmentOptions.Right).SetFontColor(ManagerBehavior.Instance.valueColor).SetWidth(50f).SetHeight(20f);

            //---------------------------------

            displays[i] = newSlot.row;
            slots[i] = newSlot;
        }

        //----------

        Manager<UIManager>.Instance.AddPadding(inventory).SetHeight(32f);
        // Pins the Reset button row to the bottom-right corner of the inventory panel.
        row = (UILayoutBehavior)Manager<UIManager>.Instance.AddHorizontalGroup(inventory).SetChildAlignment(TextAnchor.MiddleRight).SetSpacing(6f).SizeWidthToContent().SizeHeightToContent().SetPivot(new Vector2(1f, 0f)).SetAnchoredPositionWithAnchors(new Vector3(-52f, 36f), new Vector2(1f, 0f), new Vector2(1f, 0f));
        Manager<UIManager>.Instance.AddButton(row, "Reset", Reset).SetWidth(80f);

        //----------

        Manager<UIManager>.Instance.AddPadding(window).SetHeight(12f);
        Manager<UIManager>.Instance.AddButton(window, "Close", Manager<ToolsManager>.Instance.DeactivateAll).SetWidth(250f);

        //----------

        Manager<CharacterManager>.Instance.PushPortraitGroupInFront();
        Manager<ToolsManager>.Instance.PushToolbarInFront();

        RebuildEdibles();
        Refresh();
    }

    protected override void OnDisable()
    {
        base.OnDisable();
        Manager<ToolsManager>.Instance.PopToolbarInFront();
        Manager<CharacterManager>.Instance.PopPortraitGroupInFront();
    }

    /// <summary>
    /// Passes the entry count to the scroll list, which redraws rows through DisplayEdible and
    /// DisplayBlankEdible.
    /// </summary>
    public override void Refresh()
    {
        base.Refresh();

        slotsScroll.Refresh(edibles.Count);
    }

    #endregion
}
