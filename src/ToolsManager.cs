/*
 * This manager owns the tool tree: a root tool, a debug tab sorted last, a flat registry of tools,
 * and the toolbar, a vertical group at bottom-left, plus a blocker padding at bottom-centre. Tools
 * mark the UI dirty when constructed, and Tick then rebuilds the whole tree's UI once and sizes
 * the blocker to the toolbar. The manager also opens and closes the floating entries window for
 * the active tab, routes number hotkeys to tabs or entries, resolves global keys across every
 * registered tool, and hides or deactivates the toolbar from the tools gate and third-person
 * camera state.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using I2.Loc;
using Shapes;

public class ToolsManager : Manager<ToolsManager>
{
    [OctSaveIgnoreField]
    public List<BaseTool> tools = new List<BaseTool>();
    
    [OctSaveIgnoreField]
    UIPaddingBehavior centerBlocker;
    public void AddTool(BaseTool tool)
    {
        tools.Add(tool);
    }

    public void RemoveTool(BaseTool tool)
    {
        tools.Remove(tool);
    }

    [field: OctSaveIgnoreField]
    public UIElementBehavior toolbar { get; private set; }

    [field: OctSaveIgnoreField]
    public RootTool root { get; private set; }

    [field: OctSaveIgnoreField]
    public TabTool debug { get; private set; }

    [OctSaveIgnoreField]
    bool uiDirty = false;

    public Action onToolActivated { get; private set; }
    public void AddOnToolActivated (Action onToolActivated)
    {
        this.onToolActivated += onToolActivated;
    }
    public void RemoveOnToolActivtaed (Action onToolActivated)
    {
        this.onToolActivated -= onToolActivated;
    }

    [OctSaveIgnoreField]
    int toolbarInFront = 0;
    /// <summary>
    /// Calls nest. Only the first push moves the toolbar to the front layer and only the matching
    /// last pop moves it back. For example, push, push, pop leaves it in front, and the second pop
    /// restores it.
    /// </summary>
    public void PushToolbarInFront()
    {
        if (++toolbarInFront == 1)
        {
            toolbar.transform.SetParent(ManagerBehavior.Instance.frontBottomLeft.transform);
        }
    }
    public void PopToolbarInFront()
    {
        if (--toolbarInFront == 0)
        {
            toolbar.transform.SetParent(ManagerBehavior.Instance.bottomLeft.transform);
            toolbar.SetAsLast();
        }
    }

    [field: OctSaveIgnoreField]
    public bool wantThirdPersonToolbar { get; private set; } = false;
    public void SetWantThirdPersonToolbar(bool wantThirdPersonToolbar)
    {
        this.wantThirdPersonToolbar = wantThirdPersonToolbar;
        UpdateToolbarVisibility();
    }

    public ToolsManager() : base()
    {
        toolbar = Manager<UIManager>.Instance.AddVerticalGroup(ManagerBehavior.Instance.bottomLeft);
        centerBlocker = Manager<UIManager>.Instance.AddPadding(ManagerBehavior.Instance.bottomCenter);

        // The tools gate shows and hides the toolbar and the blocker together.
        Manager<FlowManager>.Instance.AddGate("Oct.Flow.Tools", (value) => {
            toolbar.SetActive(value);
            centerBlocker.SetActive(value);
        });
        
        root = new RootTool();
        // A sort of int.MaxValue puts the debug tab after every other root child.
        debug = new TabTool(null, "Debug", "Oct.Flow.Debug", true, int.MaxValue);
        Manager<FlowManager>.Instance.MarkTransientGate("Oct.Flow.Debug");
    }

    public override void BeginInitialization()
    {
        base.BeginInitialization();

        // Hotkeys Tool1 to Tool9 map to indexes 0 to 8.
        Manager<InputManager>.Instance.AddHotKey("Oct.Settings.Global.Controls.Tools.Tool1", () => {
            ToolHotkey(0);
        });
        Manager<InputManager>.Instance.AddHotKey("Oct.Settings.Global.Controls.Tools.Tool2", () => {
            ToolHotkey(1);
        });
        Manager<InputManager>.Instance.AddHotKey("Oct.Settings.Global.Controls.Tools.Tool3", () => {
            ToolHotkey(2);
        });
        Manager<InputManager>.Instance.AddHotKey("Oct.Settings.Global.Controls.Tools.Tool4", () => {
            ToolHotkey(3);
        });
        Manager<InputManager>.Instance.AddHotKey("Oct.Settings.Global.Controls.Tools.Tool5", () => {
            ToolHotkey(4);
        });
        Manager<InputManager>.Instance.AddHotKey("Oct.Settings.Global.Controls.Tools.Tool6", () => {
            ToolHotkey(5);
        });
        Manager<InputManager>.Instance.AddHotKey("Oct.Settings.Global.Controls.Tools.Tool7", () => {
            ToolHotkey(6);
        });
        Manager<InputManager>.Instance.AddHotKey("Oct.Settings.Global.Controls.Tools.Tool8", () => {
            ToolHotkey(7);
        });
        Manager<InputManager>.Instance.AddHotKey("Oct.Settings.Global.Controls.Tools.Tool9", () => {
            ToolHotkey(8);
        });
        
        Manager<InputManager>.Instance.AddHotKey("Oct.Settings.Global.Controls.Debug.Toggle", ToggleDebug);
    }

    public UITabToolEntriesWindowContents uiTabToolEntries { get; private set; }

    [OctSaveIgnoreField]
    UILayoutBehavior uiTabToolEntriesGroup;

    public void ShowTabToolEntries (TabTool tool)
    {
        UILayoutBehavior group = Manager<UIManager>.Instance.AddHorizontalGroup(Manager<ToolsManager>.Instance.toolbar);
        group.SetAsFirst();
        uiTabToolEntriesGroup = group;

        // The padding shifts the window right by the tab width times the tab's position among
        // visible tabs. For example, the third visible tab gets twice the texture width, which
        // lines the window up over it.
        UIPaddingBehavior pad = (UIPaddingBehavior)Manager<UIManager>.Instance.AddPadding(group)
            .SetWidth(ToolsUIAssets.Instance.tab.texture.width * tool.parent.IndexOfChild(tool, true));

        UIWindowBehavior uiWindow = Manager<UIManager>.Instance.AddWindow(group);

        // The reference is assigned before SetTool, so entry setters that refresh during setup
        // find it.
        uiTabToolEntries = uiWindow.InstanceContents<UITabToolEntriesWindowContents>();
        uiTabToolEntries.SetTool(tool);
    }

    public void HideTabToolEntries ()
    {
        if (uiTabToolEntries != null)
        {
            // The group contains the window, so destroying the group removes both; the window
            // alone is destroyed only when there is no group.
            UnityEngine.Object.Destroy(uiTabToolEntriesGroup != null ? uiTabToolEntriesGroup.gameObject : uiTabToolEntries.window.gameObject);
            uiTabToolEntriesGroup = null;
            uiTabToolEntries = null;
        }
    }

    public void UpdateToolbarVisibility ()
    {
        bool visible = true;
        bool enabled = true;
        // In third person without a cursor, the toolbar is hidden, and tools are also closed
        // unless wantThirdPersonToolbar is set. A closed tools gate forces both.
        if (Manager<CameraManager>.Instance.thirdPersonTarget != null && !Manager<CameraManager>.Instance.thirdPersonCursor)
        {
            visible = false;
            if (!wantThirdPersonToolbar)
            {
                enabled = false;
            }
        }

        visible &= Manager<FlowManager>.Instance.IsGateOpen("Oct.Flow.Tools");
        enabled &= Manager<FlowManager>.Instance.IsGateOpen("Oct.Flow.Tools");

        toolbar.SetActive(visible);

        if (!enabled)
        {
            DeactivateAll();
        }
    }

    public void MarkUIDirty ()
    {
        uiDirty = true;
    }

    public void ToolHotkey(int index)
    {
        // When a tab is active, a number picks one of its entries through the window; if the tab
        // has no entries, any number closes it.
        if (root.activeChild is TabTool tab)
        {
            if (tab.rootEntries != null)
            {
                uiTabToolEntries.Activate(index);
            }
            else
            {
                DeactivateAll();
            }
        }
        else
        {
            // Otherwise only root children with active UI are counted, and the one at that
            // position is toggled. For example, index 1 with children hidden, A and B toggles B.
            for (int i = 0; i < root.children.Count; i++) {
                if (root.children[i].ui.active) {
                    if (index == 0) {
                        if (root.activeChild == root.children[i]) {
                            root.children[i].Deactivated();
                        } else {
                            root.children[i].Activated();
                        }
                        return;
                    }
                    index -= 1;
                }
            }
        }
    }

    public void ToolActivated()
    {
        if (onToolActivated != null)
        {
            onToolActivated();
        }
    }

    /// <summary>
    /// This returns the first registered tool with the key, or null when there is none.
    /// </summary>
    public BaseTool GetTool(string globalKey)
    {
        foreach (BaseTool tool in tools)
        {
            if (tool.globalKey == globalKey)
            {
                return tool;
            }
        }
        return null;
    }

    /// <summary>
    /// Tools are tried in registration order, and the first one that claims the key wins. A TabTool
    /// also claims keys belonging to its entries.
    /// </summary>
    public bool ActivateKey(string globalKey)
    {
        foreach (BaseTool tool in tools)
        {
            if (tool.ActivateGlobalKey(globalKey))
            {
                return true;
            }
        }
        return false;
    }

    public override void Tick (float dt)
    {
        base.Tick(dt);
        // Many tool constructions in one frame lead to a single rebuild here.
        if (uiDirty)
        {
            RegenerateUI();
        }

        // The blocker is 8 high while game UI is disabled and otherwise matches the toolbar height
        // plus 8.
        centerBlocker.SetHeight(Manager<UIManager>.Instance.gameUIDisabled > 0 ? 8 : (toolbar.GetComponent<RectTransform>().rect.height + 8));
    }

    public override void Destroy()
    {
        root.Destroy();
        root = null;
        base.Destroy();
    }

    public void DeactivateAll()
    {
        // Closing the root's active child closes the active tab together with its entry and child
        // tools.
        root.DeactivateChild();
    }

    void ToggleDebug()
    {
        // The debug gate can only be toggled in builds that include debug.
        if (ManagerBehavior.IncludeDebug)
        {
            if (Manager<FlowManager>.Instance.IsGateOpen("Oct.Flow.Debug"))
            {
                Manager<FlowManager>.Instance.CloseGate("Oct.Flow.Debug");
            }
            else
            {
                Manager<FlowManager>.Instance.OpenGate("Oct.Flow.Debug");
            }
        }
    }

    void RegenerateUI()
    {
        root.DestroyUI();
        root.GenerateUI();
        // The flag is cleared only after the rebuild finishes.
        uiDirty = false;
    }
}
