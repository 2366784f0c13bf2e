/*
 * Defines a prop category with an optional parent, tool and tip settings, and a child list.
 * Instances not built for defaults register themselves with PropManager when constructed.
 */
using UnityEngine;
using System.Collections.Generic;

public class PropCategory : OctDatGlobal
{
    public string name;

    public string toolName;

    public int toolSort;

    public PropCategory parent;

    public PropType icon;

    public TabToolEntry tool;

    public string activatedTipAction;

    public string toolGlobalKey;

    public bool hidden;

    public List<PropCategory> children = new List<PropCategory>();

    public bool Is(string id)
    {
        return this.id == id;
    }

    /// <summary>
    /// Walks up the parent chain. Returns true if this category or any ancestor has the id, and
    /// false once a category with no parent fails to match.
    /// </summary>
    public bool IsChildOf(string id)
    {
        if (this.id == id)
        {
            return true;
        }
        return parent != null ? parent.IsChildOf(id) : false;
    }

    public PropCategory(OctDatGlobalInitializer initializer) : base(initializer)
    {
        if (!initializer.forDefaults)
        {
            Manager<PropManager>.Instance.AddCategory(this);
        }
    }
}
