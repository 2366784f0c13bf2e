/*
 * Tools form a tree in which each tool adds itself to its parent's children list, kept ordered by
 * sort value and then by creation id, and registers with ToolsManager, which is told to rebuild
 * the UI. A parent tracks at most one active child: Activated replaces the previous active child
 * and may clear the selection, and Deactivated empties the parent's slot. UI is built in two
 * layers. GenerateChildUI creates a horizontal group on the toolbar and has each child build into
 * it through GenerateUI, and DestroyUI and DestroyChildUI tear both layers down recursively.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using I2.Loc;
using Shapes;

public abstract class BaseTool : IOctSaveIgnore
{
    /// <summary>
    /// Shared counter that gives each tool a unique id in creation order; the id breaks ties in the
    /// children sort.
    /// </summary>
    static int nextId = 0;

    protected int id;

    public BaseTool parent { get; private set; }
    /// <summary>
    /// With availableOnly, only earlier siblings whose UI exists and is active are counted, giving
    /// a position among visible tabs. For example, with children A (hidden), B (visible) and C, C
    /// gets 1. The result is -1 when the child is absent, in either mode.
    /// </summary>
    public int IndexOfChild(BaseTool child, bool availableOnly = false)
    {
        if (availableOnly)
        {
            int o = 0;
            foreach (BaseTool c in children)
            {
                if (c == child)
                {
                    return o;
                }
                else if (c.ui != null && c.ui.active)
                {
                    o += 1;
                }
            }
            return -1;
        }
        else
        {
            return children.IndexOf(child);
        }
    }
    public List<BaseTool> children { get; private set; } = new List<BaseTool>();

    public BaseTool activeChild { get; private set; }
    /// <summary>
    /// The active child's Deactivated is what clears activeChild, through the base implementation.
    /// </summary>
    public void DeactivateChild()
    {
        if (activeChild != null)
        {
            activeChild.Deactivated();
        }
    }

    public UIElementBehavior ui { get; protected set; }
    protected int sort;

    public UIElementBehavior childrenUI { get; private set; }
    
    public string globalKey { get; private set; }
    public BaseTool SetGlobalKey (string globalKey)
    {
        this.globalKey = globalKey;
        if (ui != null)
        {
            ui.SetGlobalKey(globalKey);
        }
        return this;
    }

    protected bool clearSelection;

    bool destroyed;

    public BaseTool (BaseTool parent, bool clearSelection = true, int sort = 0)
    {
        this.id = nextId++;
        this.sort = sort;
        this.parent = parent;
        if (parent != null)
        {
            parent.children.Add(this);
            // The sort comparison is doubled so that it outweighs the -1, 0 or 1 from the id
            // comparison. For example, sort 0 against 5 with ids 9 against 3 gives -2 + 1 = -1, so
            // the lower sort comes first. Ids are unique, so no two tools compare equal.
            parent.children.Sort((a, b) => {
                return a.sort.CompareTo(b.sort) * 2 + a.id.CompareTo(b.id);
            });
        }
        this.clearSelection = clearSelection;
        // The dirty mark makes ToolsManager rebuild the whole toolbar on its next Tick.
        Manager<ToolsManager>.Instance.AddTool(this);
        Manager<ToolsManager>.Instance.MarkUIDirty();
    }

    ~BaseTool()
    {
    }

    public virtual void Destroy()
    {
        if (parent != null)
        {
            parent.children.Remove(this);
        }

        // This runs backwards because each child's Destroy removes it from this list, so a forward
        // index would skip entries.
        for (int i = children.Count - 1; i >= 0; i--)
        {
            children[i].Destroy();
        }

        destroyed = true;
    }

    public virtual void DestroyUI ()
    {
        if (ui != null)
        {
            UnityEngine.Object.Destroy(ui.gameObject);
            ui = null;
        }

        DestroyChildUI();
    }

    /// <summary>
    /// Children's elements are destroyed before the group that holds them, and nothing happens if
    /// the group was never built.
    /// </summary>
    public virtual void DestroyChildUI()
    {
        if (childrenUI != null)
        {
            foreach (BaseTool child in children)
            {
                child.DestroyUI();
            }

            UnityEngine.Object.Destroy(childrenUI.gameObject);
            childrenUI = null;
        }
    }

    public virtual void Activated()
    {
        // The previous sibling is deactivated before this tool takes the slot, which keeps one
        // active child per parent.
        if (parent.activeChild != null)
        {
            parent.activeChild.Deactivated();
        }

        parent.activeChild = this;

        if (clearSelection)
        {
            Manager<SelectionManager>.Instance.ClearSelection(true);
        }
    }

    public virtual void Deactivated()
    {
        // This empties the parent's slot without checking that this tool holds it, so callers
        // invoke it only on the active child.
        parent.activeChild = null;
    }

    public virtual void GenerateUI()
    {
    }

    public virtual bool ActivateGlobalKey(string globalKey)
    {
        if (this.globalKey == globalKey)
        {
            Activated();
            return true;
        }
        return false;
    }

    public bool IsActive ()
    {
        // A tool with no parent always counts as active.
        return parent == null || parent.activeChild == this;
    }

    public virtual void GenerateChildUI()
    {
        // The group is placed first in the toolbar, and each child's GenerateUI builds into it
        // through parent.childrenUI, so this must run before the children build.
        childrenUI = Manager<UIManager>.Instance.AddHorizontalGroup(Manager<ToolsManager>.Instance.toolbar).SetChildAlignment(TextAnchor.LowerLeft);
        childrenUI.SetAsFirst();
        {
            foreach (BaseTool child in children)
            {
                child.GenerateUI();
            }
        }
    }
}
