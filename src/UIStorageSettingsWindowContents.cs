/*
 * Shows and edits storage settings for the stockpiles and storage props in the current selection.
 * Refresh takes the title, owner, priority and junk flag from the first selected entry, then walks
 * all selected storages through VisitSelected to mark priority and junk as mixed when they
 * disagree. Item permissions appear in a scroll list of DisplayedRows reusable rows over
 * ItemManager.typeHierarchy. FilterRow decides which entries are visible from the expanded set and
 * from storability, DisplayRow fills a row for one entry, and DisplayBlankRow clears slots with no
 * entry. Each edit is applied through VisitSelected to every selected storage, and several
 * handlers then call Refresh so the panel reads the settings back.
 */
using System.Collections.Generic;

public class UIStorageSettingsWindowContents : UIWindowContents
{
    /// <summary>
    /// Number of row widgets built in Start and reused by the scroll list; entries beyond this many
    /// are reached by scrolling, not by extra widgets.
    /// </summary>
    public const int DisplayedRows = 10;

    private UILabelBehavior titleLabel;
    private UILabelBehavior ownerLabel;
    private UIButtonBehavior priorityButton;
    /// <summary>
    /// Priority shown on the button. Refresh sets it from the first storage, or to -1 when the
    /// selected storages disagree, and -1 displays as ~.
    /// </summary>
    private int priority = 5;
    private UILayoutBehavior junkHoriz;
    private UIToggleBehavior junkHeapButton;

    /// <summary>
    /// Categories the user has opened. This is UI state only, read by FilterRow and by the expand
    /// icon in DisplayRow.
    /// </summary>
    private List<ItemCategory> expanded = new List<ItemCategory>();

    private UIVerticalScrollList rowScroll;
    /// <summary>
    /// Parallel arrays indexed by display slot: slot i's row holds rowPaddings[i], rowExpands[i],
    /// rowLabels[i] and rowToggles[i], all built together in Start.
    /// </summary>
    private UILayoutBehavior[] rows = new UILayoutBehavior[DisplayedRows];
    private UIPaddingBehavior[] rowPaddings = new UIPaddingBehavior[DisplayedRows];
    private UIIconButtonBehavior[] rowExpands = new UIIconButtonBehavior[DisplayedRows];
    private UILabelBehavior[] rowLabels = new UILabelBehavior[DisplayedRows];
    private UIToggleBehavior[] rowToggles = new UIToggleBehavior[DisplayedRows];

    private UILayoutBehavior allowHoriz;
    private UIButtonBehavior allowAllButton;
    private UIButtonBehavior disallowAllButton;

    //Get information about a particular item toggle, given all the selected objects.
    //any = At least one selected object allows the thing
    //all = All selected objects allow the thing
    private void IsAllowed(IItemType type, out bool any, out bool all)
    {
        // With an empty selection, or one holding no storage, nothing changes these, so any stays
        // false and all stays true. Once any is true and all is false, neither can change again,
        // so the loop stops there.
        any = false;
        all = true;
        foreach (var actor in Manager<SelectionManager>.Instance.selected)
        {
            // Selected entries without storage are skipped, so they count neither for nor against
            // all.
            var storage = StockpileManager.StorageFromSelected(actor);
            if (storage == null)
            {
                continue;
            }
            if (storage.settings.IsAllowed(type))
            {
                any = true;
            }
            else
            {
                all = false;
                if (any)
                {
                    break;
                }
            }
        }
    }

    //Perform an operation across every storage in the selection
    private void VisitSelected(System.Action<IStorageProvider> visitor)
    {
        // Reverse order over the selection; the visitor receives each entry's storage, skipping
        // entries that have none.
        for (var i = Manager<SelectionManager>.Instance.selected.Count - 1; i >= 0; --i)
        {
            var storage = StockpileManager.StorageFromSelected(Manager<SelectionManager>.Instance.selected[i]);
            if (storage != null)
            {
                visitor(storage);
            }
        }
    }

    //Draw a row in the vertical view
    private void DisplayRow(int disp, int entry)
    {
        var obj = Manager<ItemManager>.Instance.typeHierarchy[entry];
        ItemCategory cat;
        IItemType type;
        int indent;
        if ((cat = obj as ItemCategory) != null)
        {
            //Indent by the number of parent categories
            indent = 0;
            for (var p = cat.parent; p != null; p = p.parent)
            {
                indent += 28;
            }
            rowPaddings[disp].SetWidth(indent);

            //Configure expansion toggle
            rowExpands[disp]
                .SetHidden(false)
                .SetObject(cat);
            // The icon shows whether the category is in expanded; the SetObject above lets
            // ExpandRow find which category was clicked.
            rowExpands[disp]
                .SetIcon(expanded.Contains(cat) ?
                    ManagerBehavior.Instance.expandOpenedUISprite.texture :
                    ManagerBehavior.Instance.expandClosedUISprite.texture);

            //Configure title label
            rowLabels[disp].SetText(cat.name).SetWidth(288 - indent);

            //Configure toggle values - scoop up both types in categories and in all subcategories
            var count = 0;
            var any = false;
            var all = true;

            // Recursively gathers permission over the category's subcategories and its own types,
            // folding each IsAllowed result into any and all. Both loops stop as soon as any is
            // true and all is false, since the toggle is then Mixed whatever the rest holds. count
            // records how many types were checked.
            void VisitCat(ItemCategory subCat)
            {
                foreach (var child in subCat.children)
                {
                    if (any && !all)
                    {
                        return;
                    }
                    VisitCat(child);
                }

                foreach (var subType in subCat.types)
                {
                    ++count;
                    IsAllowed(subType, out var typeAny, out var typeAll);
                    any = any || typeAny;
                    all = all && typeAll;

                    if (any && !all)
                    {
                        break;
                    }
                }
            }
            VisitCat(cat);
            // all starts true, so a category with no types would otherwise read as On; requiring
            // count > 0 makes such a category show Off.
            if (all && count > 0)
            {
                rowToggles[disp].SetValue(UIToggleBehavior.Value.On);
            }
            else if (any)
            {
                rowToggles[disp].SetValue(UIToggleBehavior.Value.Mixed);
            }
            else
            {
                rowToggles[disp].SetValue(UIToggleBehavior.Value.Off);
            }

            // SetObject lets ToggleRow tell which category this toggle controls.
            rowToggles[disp]
                .SetHidden(false)
                .SetObject(cat);
        }
        else if ((type = obj as IItemType) != null)
        {
            //Indent by the number of parent categories
            indent = 0;
            // Unlike the category branch, counting starts at the type's own category, so a type
            // sits one indent step further in than the category holding it.
            for (var p = type.definition.category; p != null; p = p.parent)
            {
                indent += 28;
            }
            rowPaddings[disp].SetWidth(indent);

            //No expansion toggle
            rowExpands[disp].SetHidden(true)
                .SetObject(null);

            //Configure title label
            rowLabels[disp].SetText(type.GetName()).SetWidth(288 - indent);

            //Configure toggle values
            rowToggles[disp]
                .SetHidden(false)
                .SetObject(type);

            // A single type maps directly: if every selected storage allows it the toggle is On,
            // if some do it is Mixed, and if none do it is Off.
            IsAllowed(type, out var any, out var all);
            if (all)
            {
                rowToggles[disp].SetValue(UIToggleBehavior.Value.On);
            }
            else if (any)
            {
                rowToggles[disp].SetValue(UIToggleBehavior.Value.Mixed);
            }
            else
            {
                rowToggles[disp].SetValue(UIToggleBehavior.Value.Off);
            }
        }
    }

    /// <summary>
    /// Clears a slot that has no entry: it hides the slot's controls and drops their objects, so a
    /// click cannot act on a stale category or type.
    /// </summary>
    private void DisplayBlankRow(int disp)
    {
        rowPaddings[disp].SetWidth(0);
        rowExpands[disp].SetHidden(true).SetObject(null);
        rowLabels[disp].SetText("");
        rowToggles[disp].SetHidden(true).SetObject(null);
    }

    /// <summary>
    /// Returns true when the entry should be hidden. That covers item types whose definition cannot
    /// be stored and any entry with a collapsed ancestor. Top-level categories have no parent and
    /// are always shown. For example, a type in category B under category A shows only when both B
    /// and A are in expanded.
    /// </summary>
    private bool FilterRow(int entry)
    {
        var obj = Manager<ItemManager>.Instance.typeHierarchy[entry];

        //Always hide the unstorable types
        ItemCategory parent = null;
        if (obj is ItemCategory cat)
        {
            parent = cat.parent;
        }
        else if (obj is IItemType type)
        {
            if (!type.definition.canStore)
            {
                return true;
            }
            parent = type.definition.category;
        }

        //Show if all parent categories are also expanded
        while (parent != null)
        {
            if (!expanded.Contains(parent))
            {
                return true;
            }
            parent = parent.parent;
        }

        return false;
    }

    /// <summary>
    /// Handler for the expand icons. It reads the clicked button's object, set in DisplayRow,
    /// toggles that category in expanded, and refreshes so FilterRow is applied again. Collapsing a
    /// parent hides its descendants even while they stay in expanded, so they reappear already
    /// opened when the parent opens again.
    /// </summary>
    private void ExpandRow()
    {
        var cat = UIElementBehavior.current.obj as ItemCategory;
        if (expanded.Contains(cat))
        {
            expanded.Remove(cat);
        }
        else
        {
            expanded.Add(cat);
        }

        Refresh();
    }

    /// <summary>
    /// Applies a clicked row toggle to all selected storages. Only On allows; Off and Mixed both
    /// prevent. A category is passed whole to Allow or Prevent on the settings rather than being
    /// broken into types here.
    /// </summary>
    private void ToggleRow(UIToggleBehavior.Value value)
    {
        ItemCategory cat;
        if ((cat = UIElementBehavior.current.obj as ItemCategory) != null)
        {
            //The on/off state displayed should correspond to recursed allowance
            if (value == UIToggleBehavior.Value.On)
            {
                VisitSelected((storage) => storage.settings.Allow(cat));
            }
            else
            {
                
                VisitSelected((storage) => storage.settings.Prevent(cat));
            }
        }
        else
        {
            IItemType type;
            if ((type = UIElementBehavior.current.obj as IItemType) != null)
            {
                if (value == UIToggleBehavior.Value.On)
                {
                    VisitSelected((storage) => storage.settings.Allow(type));
                }
                else
                {
                    VisitSelected((storage) => storage.settings.Prevent(type));
                }
            }
        }

        Refresh();
    }

    /// <summary>
    /// Allows every item type on each selected storage, with one VisitSelected pass per type, then
    /// refreshes.
    /// </summary>
    private void AllowAll()
    {
        //Go by list of types due to uncategorized types
        foreach (var type in Manager<ItemManager>.Instance.types)
        {
            VisitSelected((storage) => storage.settings.Allow(type));
        }
        Refresh();
    }

    /// <summary>
    /// Counterpart of AllowAll that prevents every item type on each selected storage.
    /// </summary>
    private void PreventAll()
    {
        foreach (var type in Manager<ItemManager>.Instance.types)
        {
            VisitSelected((storage) => storage.settings.Prevent(type));
        }
    }

    /// <summary>
    /// Only the On value sets the for-sale flag; Off and Mixed both clear it.
    /// </summary>
    private void ToggleForSale(UIToggleBehavior.Value value)
    {
        VisitSelected((storage) => storage.settings.SetForSale(value == UIToggleBehavior.Value.On));
    }

    /// <summary>
    /// Same mapping for the junk heap flag: On sets it, and any other value clears it.
    /// </summary>
    private void ToggleJunk(UIToggleBehavior.Value value)
    {
        VisitSelected((storage) => storage.settings.SetJunkHeap(value == UIToggleBehavior.Value.On));
    }

    /// <summary>
    /// Right-click handler. It moves every selected storage to the next higher priority number,
    /// wrapping 9 to 1; for example, 3 becomes 4. When the storages disagree (priority -1), all are
    /// reset to 5. Refresh then reads the new value back into priority.
    /// </summary>
    private void CyclePriorityDown()
    {
        if (priority == -1)
        {
            VisitSelected((storage) => storage.settings.SetPriority(5));
        }
        else if (priority == 9)
        {
            VisitSelected((storage) => storage.settings.SetPriority(1));
        }
        else
        {
            VisitSelected((storage) => storage.settings.SetPriority(priority + 1));
        }
        Refresh();
    }

    /// <summary>
    /// Left-click handler. It steps the number down instead, wrapping 1 to 9; for example, 3
    /// becomes 2. A mixed selection is also reset to 5.
    /// </summary>
    private void CyclePriorityUp()
    {
        if (priority == -1)
        {
            VisitSelected((storage) => storage.settings.SetPriority(5));
        }
        else if (priority == 1)
        {
            VisitSelected((storage) => storage.settings.SetPriority(9));
        }
        else
        {
            VisitSelected((storage) => storage.settings.SetPriority(priority - 1));
        }
        Refresh();
    }

    /// <summary>
    /// Looks only at the first selected entry. A stockpile actor is its own provider, and a prop
    /// supplies its storage when it has one. Anything else, or an empty selection, gives null, and
    /// Refresh then changes nothing.
    /// </summary>
    private IStorageProvider GetFirst()
    {
        if (Manager<SelectionManager>.Instance.selected.Count > 0)
        {
            //Trivial, since it is a stockpile
            StockpileActor stockpile;
            if ((stockpile = Manager<SelectionManager>.Instance.selected[0].actor as StockpileActor) != null)
            {
                return stockpile;
            }
            //Markets/catalogues and chests by configuration
            PropActor prop;
            if ((prop = Manager<SelectionManager>.Instance.selected[0].actor as PropActor) != null && prop.storage != null)
            {
                return prop.storage;
            }
        }
        return null;
    }

    /// <summary>
    /// Builds the panel top to bottom: title, owner, priority button, junk toggle, the scroll list
    /// with its fixed rows, the allow and disallow buttons and any extra property UI, then a
    /// Refresh to fill it all.
    /// </summary>
    protected override void Start()
    {
        base.Start();

        titleLabel = (UILabelBehavior)Manager<UIManager>.Instance.AddLabel(window, "Stockpile")
            .SetFontStyle(TMPro.FontStyles.Bold).SetFontSize(18).SetAlignment(TMPro.TextAlignmentOptions.Center).SetFontColor(ManagerBehavior.Instance.titleTextColor)
            .SetWidth(360).SetHeight(25);

        var ownerHoriz = Manager<UIManager>.Instance.AddHorizontalGroup(window)
            .SetChildAlignment(UnityEngine.TextAnchor.MiddleLeft);
        Manager<UIManager>.Instance.AddLabel(ownerHoriz, "Owner").SetWidth(100);
        ownerLabel = Manager<UIManager>.Instance.AddLabel(ownerHoriz, null);

        var priorityHoriz = Manager<UIManager>.Instance.AddHorizontalGroup(window)
            .SetChildAlignment(UnityEngine.TextAnchor.MiddleLeft);
        Manager<UIManager>.Instance.AddLabel(priorityHoriz, "Priority").SetWidth(100);
        // A left click steps the priority number down and a right click steps it up, each with
        // wrap-around.
        priorityButton = (UIButtonBehavior)Manager<UIManager>.Instance.AddButton(priorityHoriz, null, null).SetWidth(28).SetHeight(28)
            .AddLeftClickHandler(() => CyclePriorityUp()).AddRightClickHandler(() => CyclePriorityDown());

        junkHoriz = Manager<UIManager>.Instance.AddHorizontalGroup(window)
            .SetChildAlignment(UnityEngine.TextAnchor.MiddleLeft);
        Manager<UIManager>.Instance.AddLabel(junkHoriz, "Junk").SetWidth(100);
        junkHeapButton = Manager<UIManager>.Instance.AddToggle(junkHoriz, ToggleJunk);

        // The scroll list calls back into DisplayRow, DisplayBlankRow and FilterRow to fill the
        // DisplayedRows slots created just below.
        rowScroll = Manager<UIManager>.Instance.AddVerticalScrollList(window, DisplayedRows, DisplayRow, DisplayBlankRow, FilterRow);
        for (var i = 0; i < DisplayedRows; ++i)
        {
            rows[i] = Manager<UIManager>.Instance.AddHorizontalGroup(rowScroll)
                .SetChildAlignment(UnityEngine.TextAnchor.MiddleLeft);
            rowPaddings[i] = (UIPaddingBehavior)Manager<UIManager>.Instance.AddPadding(rows[i]).SetWidth(0);
            rowExpands[i] = (UIIconButtonBehavior)Manager<UIManager>.Instance.AddIconButton(rows[i], ExpandRow).SetHidden(true).SetWidth(28).SetHeight(28);
            rowLabels[i] = (UILabelBehavior)Manager<UIManager>.Instance.AddLabel(rows[i], "", true).SetWidth(288);
            rowToggles[i] = Manager<UIManager>.Instance.AddToggle(rows[i], ToggleRow);
        }

        allowHoriz = Manager<UIManager>.Instance.AddHorizontalGroup(window);
        Manager<UIManager>.Instance.AddPadding(allowHoriz).SetWidth(100);
        disallowAllButton = (UIButtonBehavior)Manager<UIManager>.Instance.AddButton(allowHoriz, "Disallow All", PreventAll).SetWidth(130);
        allowAllButton = (UIButtonBehavior)Manager<UIManager>.Instance.AddButton(allowHoriz, "Allow All", AllowAll).SetWidth(130);

        //Add additional UI for custom properties managed by other mods:
        Manager<SelectionManager>.Instance.AddGenericPropertyUI(window);
        
        Refresh();
    }

    public override void Refresh()
    {
        base.Refresh();
        // This check makes a call made before Start has built the widgets do nothing.
        if (rowScroll != null)
        {
            var storage = GetFirst();
            if (storage != null)
            {
                // The title keeps its current text unless the storage is a prop facet or an actor.
                // With several entries selected, the multiselect name gets a count suffix; for
                // example, three selected append x3.
                var titleText = titleLabel.GetText();
                StoragePropFacet prop;
                if ((prop = storage as StoragePropFacet) != null)
                {
                    if (Manager<SelectionManager>.Instance.selected.Count > 1)
                    {
                        titleText = prop.prop.GetMultiselectName() + " x" + Manager<SelectionManager>.Instance.selected.Count;
                    }
                    else
                    {
                        titleText = prop.prop.GetName();
                    }
                }
                else
                {
                    Actor actor;
                    if ((actor = storage as Actor) != null)
                    {
                        if (Manager<SelectionManager>.Instance.selected.Count > 1)
                        {
                            titleText = actor.GetMultiselectName() + " x" + Manager<SelectionManager>.Instance.selected.Count;
                        }
                        else
                        {
                            titleText = actor.GetName();
                        }
                    }
                }

                titleLabel.SetText(titleText);

                ownerLabel.SetText(storage.belonging.GetOwnerName());
                // The junk toggle and priority start from the first storage; the pass below over
                // all selected storages marks any differences.
                junkHeapButton.SetValue(storage.settings.IsJunkHeap());
                junkHoriz.SetActive(storage.belonging.IsFactionOwned());
                priority = storage.settings.priority;

                junkHeapButton.SetUsable(true);

                // A storage with a different priority sets priority to -1. A storage that is not a
                // junk heap turns an On junk toggle into Mixed; Mixed is reached only from On.
                VisitSelected((agg) =>
                {
                    if (agg.settings.priority != priority)
                    {
                        priority = -1;
                    }
                    if (!agg.settings.IsJunkHeap() && junkHeapButton.value == UIToggleBehavior.Value.On)
                    {
                        junkHeapButton.SetValue(UIToggleBehavior.Value.Mixed);
                    }
                });

                // The permission rows and allow buttons, like the junk row, are shown only when
                // the first storage is faction-owned.
                rowScroll.SetActive(storage.belonging.IsFactionOwned());
                allowHoriz.SetActive(storage.belonging.IsFactionOwned());

                // Priority 3 shows as #3, and -1 shows as ~.
                priorityButton.SetText(priority >= 0 ? "#" + priority : "~");

                // Passes the full hierarchy size, not a filtered count; filtering is left to the
                // FilterRow callback given in Start.
                rowScroll.Refresh(Manager<ItemManager>.Instance.typeHierarchy.Count);
            }
        }
    }
}
