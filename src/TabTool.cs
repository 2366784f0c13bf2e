/*
 * A TabTool is a toolbar tab under the ToolsManager root, and TabToolEntry objects form a tree of
 * sub-options beneath it. Entry setters re-sort the sibling list by sort value and then caption,
 * and refresh the entries window when it is shown. Activating a tab deactivates any other tab
 * through BaseTool, restyles and animates it, opens the entries window when it has root entries,
 * builds child tool UI and fires callbacks; Deactivated reverses this and also deactivates the
 * active entry. A tab has at most one active entry, switched by SetActiveEntry. FlowManager gates
 * hide tabs and deactivate tabs or entries when they close, and global keys let ToolsManager reach
 * either a tab or an entry.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using I2.Loc;
using Shapes;

public class TabToolEntry : IOctSaveIgnore
{
    public TabTool tool { get; private set; }
    public TabToolEntry parent { get; private set; }
    public Texture icon { get; private set; }
    public Material iconMaterial { get; private set; }
    public TabToolEntry SetIconMaterial (Material iconMaterial)
    {
        this.iconMaterial = iconMaterial;
        return this;
    }
    public String gate { get; private set; }
    public String caption { get; private set; }
    /// <summary>
    /// A changed caption can move the entry among equal-sort siblings, so the list that holds it is
    /// re-sorted: the parent's children, or the tool's root entries for a top-level entry. The sort
    /// difference is doubled so that it outweighs a -1, 0 or 1 caption comparison.
    /// </summary>
    public TabToolEntry SetCaption (string caption)
    {
        this.caption = caption;

        if (parent != null)
        {
            parent.children.Sort((a, b) => {
                return a.sort.CompareTo(b.sort) * 2 + a.caption.CompareTo(b.caption);
            });
        }
        else
        {
            tool.rootEntries.Sort((a, b) => {
                return a.sort.CompareTo(b.sort) * 2 + a.caption.CompareTo(b.caption);
            });
        }

        // The window is only refreshed when it is shown; HideTabToolEntries sets this reference
        // back to null.
        if (Manager<ToolsManager>.Instance.uiTabToolEntries != null)
        {
            Manager<ToolsManager>.Instance.uiTabToolEntries.Refresh();
        }

        return this;
    }
    public String globalKey { get; private set; }
    public TabToolEntry SetGlobalKey (string globalKey)
    {
        this.globalKey = globalKey;
        if (Manager<ToolsManager>.Instance.uiTabToolEntries != null)
        {
            Manager<ToolsManager>.Instance.uiTabToolEntries.Refresh();
        }
        return this;
    }
    public int sort { get; private set; }
    /// <summary>
    /// The sibling list is re-sorted as in SetCaption, but the window is not refreshed.
    /// </summary>
    public TabToolEntry SetSort (int sort)
    {
        this.sort = sort;

        if (parent != null)
        {
            parent.children.Sort((a, b) => {
                return a.sort.CompareTo(b.sort) * 2 + a.caption.CompareTo(b.caption);
            });
        }
        else
        {
            tool.rootEntries.Sort((a, b) => {
                return a.sort.CompareTo(b.sort) * 2 + a.caption.CompareTo(b.caption);
            });
        }
        return this;
    }
    public bool modal { get; private set; } = true;
    public TabToolEntry SetModal (bool modal)
    {
        this.modal = modal;
        return this;
    }
    Action activated;
    /// <summary>
    /// Callbacks accumulate as a multicast delegate and run in the order they were added.
    /// </summary>
    public TabToolEntry AddActivatedCallback (Action activated)
    {
        this.activated += activated;
        return this;
    }
    Action deactivated;
    public TabToolEntry AddDeactivatedCallback (Action deactivated)
    {
        this.deactivated += deactivated;
        return this;
    }
    public UIElementBehaviorTooltipProvider tooltipProvider { get; private set; }
    public TabToolEntry SetTooltipProvider (UIElementBehaviorTooltipProvider tooltipProvider)
    {
        this.tooltipProvider = tooltipProvider;
        return this;
    }
    public string activatedTipAction { get; private set; }
    public TabToolEntry SetActivatedTipAction (string activatedTipAction)
    {
        this.activatedTipAction = activatedTipAction;
        return this;
    }
    public string deactivatedTipAction { get; private set; }
    public TabToolEntry SetDeactivatedTipAction (string deactivatedTipAction)
    {
        this.deactivatedTipAction = deactivatedTipAction;
        return this;
    }

    public bool usable { get; private set; } = true;
    public void SetUsable(bool usable)
    {
        this.usable = usable;
    }

    public List<TabToolEntry> children { get; private set; }
    /// <summary>
    /// The list is created on the first child, so a null children list means a leaf entry, and the
    /// code that iterates it checks for null.
    /// </summary>
    public void AddChild (TabToolEntry entry)
    {
        if (children == null)
        {
            children = new List<TabToolEntry>();
        }

        children.Add(entry);
        children.Sort((a, b) => {
            return a.sort.CompareTo(b.sort) * 2 + a.caption.CompareTo(b.caption);
        });
    }

    public TabToolEntry (TabTool tool, TabToolEntry parent = null, Texture icon = null, string lo = null, string gate = null)
    {
        this.tool = tool;
        this.parent = parent;
        this.icon = icon;
        // Caption comes from lo and must be set before the entry is inserted, because insertion
        // sorts by caption.
        this.caption = lo;

        if (gate != null)
        {
            // Only the callback is registered here; the gate name argument is not stored.
            Manager<FlowManager>.Instance.AddGate(gate, GateUpdated);
        }

        if (this.activated != null)
        {
            this.activated += activated;
        }

        if (this.deactivated != null)
        {
            this.deactivated += deactivated;
        }

        // Insertion into the parent or the tool's root list happens last, so the entry is sorted
        // with its final icon and caption.
        if (parent != null)
        {
            parent.AddChild(this);
        }
        else
        {
            tool.AddRootEntry(this);
        }
    }

    public void GateUpdated(bool available) 
    {
        // When the gate closes on the active entry, DeactivateAll closes the whole active tab,
        // which deactivates this entry. Otherwise the window is only refreshed, and an opening
        // gate does nothing here.
        if (!available)
        {
            if (tool.activeEntry == this)
            {
                Manager<ToolsManager>.Instance.DeactivateAll();
            }
            else if (Manager<ToolsManager>.Instance.uiTabToolEntries != null)
            {
                Manager<ToolsManager>.Instance.uiTabToolEntries.Refresh();
            }
        }
    }

    public bool IsActive()
    {
        return tool != null && tool.activeEntry == this;
    }

    /// <summary>
    /// Callbacks run before the tip action is reported.
    /// </summary>
    public void Activated()
    {
        if (activated != null)
        {
            activated();
        }

        if (activatedTipAction != null)
        {
            Manager<TipsManager>.Instance.PerformedAction(activatedTipAction);
        }
    }

    /// <summary>
    /// A direct match makes this entry the tool's active entry and returns true; a matching child
    /// is activated instead and true is returned as well.
    /// </summary>
    public virtual bool ActivateGlobalKey (string globalKey)
    {
        if (this.globalKey == globalKey)
        {
            tool.SetActiveEntry(this);
            return true;
        }
        else if (children != null)
        {
            // Only direct children are searched, because the recursive call is made only after a
            // child's own key matches.
            foreach (TabToolEntry entry in children)
            {
                if (entry.globalKey == globalKey)
                {
                    // A matching child is activated and true is returned, so
                    // TabTool.ActivateGlobalKey stops looking and activates the tab for it.
                    if (entry.ActivateGlobalKey(globalKey))
                    {
                        return true;
                    }
                }
            }
        }

        return false;
    }

    public void Deactivated()
    {
        if (deactivated != null)
        {
            deactivated();
        }

        if (deactivatedTipAction != null)
        {
            Manager<TipsManager>.Instance.PerformedAction(deactivatedTipAction);
        }
    }
}

public class TabTool : BaseTool
{
    /// <summary>
    /// The extended tab sits at y = -14, and the retracted tab sits at -14 + -20 = -34.
    /// </summary>
    static float baseOffset = -14;
    static float deactiveOffset = -20;

    /// <summary>
    /// This records the last animated state so that repeated UpdateUI calls queue an animation only
    /// when the state changes.
    /// </summary>
    bool extended = false;
    bool hovered = false;

    public TabToolEntry activeEntry { get; private set; }
    /// <summary>
    /// Passing null only deactivates the current entry, and tab activation is left unchanged. The
    /// old entry's callbacks always run before the new one's.
    /// </summary>
    public void SetActiveEntry(TabToolEntry entry)
    {
        if (activeEntry != null)
        {
            activeEntry.Deactivated();
        }

        activeEntry = entry;

        if (activeEntry != null)
        {
            activeEntry.Activated();
        }
    }

    public List<TabToolEntry> rootEntries { get; private set; }
    public void AddRootEntry (TabToolEntry entry)
    {
        // A non-null rootEntries means the tab has entries, which decides whether the window opens
        // and the jewel shows.
        if (rootEntries == null)
        {
            rootEntries = new List<TabToolEntry>();
        }

        rootEntries.Add(entry);
        rootEntries.Sort((a, b) => {
            return a.sort.CompareTo(b.sort) * 2 + a.caption.CompareTo(b.caption);
        });
    }

    public Texture icon { get; private set; }
    public TabTool SetIcon(Texture icon)
    {
        this.icon = icon;
        // The live icon is only updated once GenerateUI has created it.
        if (uiIcon != null)
        {
            uiIcon.SetTexture(icon).SizeToImage();
        }
        return this;
    }
    public string caption { get; private set; }
    public string gate { get; private set; }
    public bool usable { get; private set; } = true;

    public UIElementBehaviorTooltipProvider tooltipProvider { get; private set; }
    public TabTool SetTooltipProvider (UIElementBehaviorTooltipProvider tooltipProvider)
    {
        this.tooltipProvider = tooltipProvider;
        return this;
    }

    public Action activated { get; private set; }
    public TabTool AddActivatedCallback (Action activated)
    {
        this.activated += activated;
        return this;
    }
    public Action deactivated { get; private set; }
    public TabTool AddDeactivatedCallback (Action deactivated)
    {
        this.deactivated += deactivated;
        return this;
    }

    public string activatedTipAction { get; private set; }
    public TabTool SetActivatedTipAction (string activatedTipAction)
    {
        this.activatedTipAction = activatedTipAction;
        return this;
    }
    public string deactivatedTipAction { get; private set; }
    public TabTool SetDeactivatedTipAction (string deactivatedTipAction)
    {
        this.deactivatedTipAction = deactivatedTipAction;
        return this;
    }

    public TabTool SetUsable(bool usable)
    {
        this.usable = usable;

        // Making the tab unusable closes it when it is the active tab; making it usable again
        // changes nothing else.
        if (!usable)
        {
            if (parent != null && parent.activeChild == this)
            {
                parent.DeactivateChild();
            }
        }

        return this;
    }

    public void GateUpdated(bool available) 
    {
        // A closing gate closes the tab if it is active. UpdateUI always runs, so the tab's
        // visibility follows the gate.
        if (!available)
        {
            if (parent != null && parent.activeChild == this)
            {
                parent.DeactivateChild();
            }
        }

        UpdateUI();
    }

    public TabTool(Texture icon, string caption, string gate, bool clearSelection = true, int sort = 0)
        : base(Manager<ToolsManager>.Instance.root, clearSelection, sort)
    {
        this.icon = icon;
        this.caption = caption;
        this.gate = gate;

        if (gate != null)
        {
            Manager<FlowManager>.Instance.AddGate(gate, GateUpdated);
        }
    }

    public void UpdateUI()
    {
        // This does nothing until GenerateUI has built the elements.
        if (ui != null)
        {
            bool hovered = uiTab.hovering;
            bool hasChildren = rootEntries != null;
            bool selected = parent.activeChild == this;
            // The tab extends while hovered or selected. The jewel and the selected tab art only
            // show when it is selected and has entries.
            bool extend = hovered || selected;

            uiTab.SetActivated(selected);
            ui.SetActive(gate == null || Manager<FlowManager>.Instance.IsGateOpen(gate));
            uiTab.SetButton(hasChildren && selected ? ToolsUIAssets.Instance.tabSelected : ToolsUIAssets.Instance.tab);
            uiJewel.SetActive(hasChildren && selected);


            Color colorAccent = OctoberUtils.WithAlpha(Manager<UIManager>.Instance.sharedAssets.accentColor, 0.75f);

            if (extend)
            {
                if (!extended)
                {
                    extended = true;
                    // The animation is queued for 0.1 after the controller's current end, so it
                    // follows any running animation, moving from y -34 to -14; the branch below
                    // reverses it.
                    uiAnims.AnimateVector(uiAnims.End(), uiAnims.End() + 0.1f, uiTab.SetAnchoredPosition, new Vector3(0, baseOffset + deactiveOffset), new Vector3(0, baseOffset), EasingFunction.Ease.EaseInOutCubic);
                }
            }
            else
            {
                if (extended)
                {
                    extended = false;
                    uiAnims.AnimateVector(uiAnims.End(), uiAnims.End() + 0.1f, uiTab.SetAnchoredPosition, new Vector3(0, baseOffset), new Vector3(0, baseOffset + deactiveOffset), EasingFunction.Ease.EaseInOutCubic);
                }
            }

            // Colour priority is highlight when selected, then white when hovered, then accent at
            // 75% alpha.
            if (selected)
            {
                uiIcon.SetColor(Manager<UIManager>.Instance.sharedAssets.highlightColor);
                uiLabel.SetFontColor(Manager<UIManager>.Instance.sharedAssets.highlightColor);
            }
            else
            {
                if (hovered)
                {
                    uiIcon.SetColor(Color.white);
                    uiLabel.SetFontColor(Color.white);
                }
                else
                {
                    uiIcon.SetColor(colorAccent);
                    uiLabel.SetFontColor(colorAccent);
                }
            }
        }
    }

    UIAnimationController uiAnims;

    UIImageBehavior uiJewel;
    UIButtonBehavior uiTab;
    UIImageBehavior uiIcon;
    UILabelBehavior uiLabel;

    public void MouseEnter()
    {
        UpdateUI();
    }

    public void MouseExit()
    {
        UpdateUI();
    }

    public override void Activated()
    {
        // The base call runs first so that parent.activeChild is this before UpdateUI computes the
        // selected state and the window offset is computed from IndexOfChild.
        base.Activated();

        UpdateUI();

        Manager<ToolsManager>.Instance.ToolActivated();
        
        if (rootEntries != null)
        {
            Manager<ToolsManager>.Instance.ShowTabToolEntries(this);
        }

        if (activatedTipAction != null)
        {
            Manager<TipsManager>.Instance.PerformedAction(activatedTipAction);
        }

        GenerateChildUI();

        if (activated != null)
        {
            activated();
        }
    }

    public override void Deactivated()
    {
        // The base call runs first so that UpdateUI sees the tab as unselected. The window is then
        // hidden, and the child tool and active entry are deactivated before the child UI is
        // destroyed and callbacks fire.
        base.Deactivated();

        if (deactivatedTipAction != null)
        {
            Manager<TipsManager>.Instance.PerformedAction(deactivatedTipAction);
        }

        UpdateUI();
        Manager<ToolsManager>.Instance.HideTabToolEntries();

        if (activeChild != null)
        {
            activeChild.Deactivated();
        }

        if (activeEntry != null)
        {
            activeEntry.Deactivated();
            // The entry is cleared directly rather than through SetActiveEntry, so its Deactivated
            // runs exactly once.
            activeEntry = null;
        }

        DestroyChildUI();
        if (deactivated != null)
        {
            deactivated();
        }
    }

    public override bool ActivateGlobalKey(string globalKey)
    {
        if (base.ActivateGlobalKey(globalKey))
        {
            return true;
        }
        else if (rootEntries != null)
        {
            foreach (TabToolEntry entry in rootEntries)
            {
                if (entry.ActivateGlobalKey(globalKey))
                {
                    Activated();
                    return true;
                }
            }
        }

        return false;
    }

    public void Toggle ()
    {
        if (uiTab != null)
        {
            uiTab.clickable.Clicked();
        }
        
        // The tab's state flips: an active tab is deactivated, otherwise it is activated and any
        // other active tab is closed.
        if (parent.activeChild == this)
        {
            Deactivated();
        }
        else
        {
            Activated();
        }
    }

    public override void GenerateUI()
    {
        // The tab builds into parent.childrenUI, so the parent's GenerateChildUI must already have
        // run. Left-click toggles the tab, and hover restyles it.
        ui = Manager<UIManager>.Instance.AddPadding(parent.childrenUI)
            .AddMouseEnterHandler(MouseEnter)
            .AddMouseExitHandler(MouseExit)
            .AddLeftClickHandler(Toggle)
            .SetWidth(88).SetHeight(68
        );
        {
            bool selected = parent.activeChild == this;

            uiTab = (UIButtonBehavior)Manager<UIManager>.Instance.AddButton(ui)
                .SetButton(selected ? ToolsUIAssets.Instance.tabSelected : ToolsUIAssets.Instance.tab)
                .SizeButtonToTexture()
                .SetUpdatesOffset(new Vector2(-21, -15))
                .SetAnchoredPosition(new Vector3(0, selected ? baseOffset : baseOffset + deactiveOffset));
            {
                uiAnims = uiTab.gameObject.AddComponent<UIAnimationController>();

                uiIcon = (UIImageBehavior)Manager<UIManager>.Instance.AddImage(uiTab, icon, true)
                    .SetColor(Manager<UIManager>.Instance.sharedAssets.defaultColor)
                    .SetAnchoredPosition(new Vector3(0, 6));

                uiLabel = (UILabelBehavior)Manager<UIManager>.Instance.AddLabel(uiTab, caption, false)
                    .SetAlignment(TMPro.TextAlignmentOptions.Center)
                    .SetAutoSize(true, 8, 24)
                    .SetWidth(64)
                    .SetAnchoredPosition(new Vector3(0, icon != null ? -20 : 0));

                // The jewel starts hidden, and UpdateUI shows it.
                uiJewel = (UIImageBehavior)Manager<UIManager>.Instance.AddImage(uiTab, ToolsUIAssets.Instance.pointer, true).SetActive(false)
                    .SetAnchoredPosition(new Vector3(-1, 48));
            }
        }

        // A tab whose gate is closed is built but hidden.
        ui.SetActive(gate == null || Manager<FlowManager>.Instance.IsGateOpen(gate));

        if (globalKey != null)
        {
            uiTab.SetGlobalKey(globalKey);
        }

        if (tooltipProvider != null)
        {
            uiTab.SetTooltipProvider(tooltipProvider);
        }

        {
            Color color = OctoberUtils.WithAlpha(Manager<UIManager>.Instance.sharedAssets.accentColor, 0.75f);

            uiIcon.SetColor(color);
            uiLabel.SetFontColor(color);
        }
    }
}
