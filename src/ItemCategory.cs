/*
 * Node in a tree of item categories, registered with ItemManager unless built for defaults. The
 * types set holds the types placed directly here, and childTypes caches every type placed in any
 * descendant, so Includes answers with two set lookups instead of a tree walk. AddType and
 * RemoveType keep that cache current up the parent chain.
 */
using System;
using System.Collections.Generic;

public class ItemCategory : OctDatGlobal, IItemFilter, ISubject
{
    public string name;
    public List<ItemCategory> children = new List<ItemCategory>();
    public HashSet<IItemType> types = new HashSet<IItemType>();
    public HashSet<IItemType> childTypes = new HashSet<IItemType>();
    public bool subject = false;
    public bool showCount = false;
    public ItemCategory parent;

    public ItemCategory(OctDatGlobalInitializer initializer) : base(initializer)
    {
        if (!initializer.forDefaults)
        {
            Manager<ItemManager>.Instance.AddCategory(this);
        }
    }

    public void AddType(IItemType type)
    {
        types.Add(type);
        // Every ancestor caches the type, not just the direct parent.
        for (var itr = parent; itr != null; itr = itr.parent)
        {
            itr.childTypes.Add(type);
        }
    }

    public void RemoveType(IItemType type)
    {
        types.Remove(type);
        for (var itr = parent; itr != null; itr = itr.parent)
        {
            // Stop when another child still includes the type, because this ancestor and all above
            // it still reach the type through that child.
            if (itr.children.Exists(c => c.Includes(type)))
            {
                break;
            }
            itr.childTypes.Remove(type);
            // An ancestor that holds the type directly still passes it on to its own ancestors, so
            // they keep their cache entries.
            if (itr.types.Contains(type))
            {
                break;
            }
        }
    }

    public bool Includes(IItemType type)
    {
        if (types.Contains(type))
        {
            return true;
        }
        if (childTypes.Contains(type))
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Recurses through the children, so a type placed in several descendants is visited once per
    /// placement.
    /// </summary>
    public void Visit(Action<IItemType> visitor)
    {
        foreach (var type in types)
        {
            visitor(type);
        }
        foreach (var child in children)
        {
            child.Visit(visitor);
        }
    }

    public string GetName()
    {
        return name;
    }

    public float GetImportance(float opinionDot = 0.0f)
    {
        // A fixed value, whatever opinionDot is passed.
        return 0.75f;
    }

    public string GetLogName()
    {
        return name;
    }

    public override string ToString()
    {
        return name;
    }
}
