/*
 * Composite filter: a type passes when some included filter takes it and no excluded filter does.
 * Filters can nest, because both lists hold IItemFilter.
 */
using System;
using System.Collections.Generic;

public class ItemFilter : IItemFilter
{
    public string name { get; private set; }
    public List<IItemFilter> included { get; private set; } = new List<IItemFilter>();
    public List<IItemFilter> excluded { get; private set; } = new List<IItemFilter>();

    public ItemFilter() { }
    public ItemFilter(OctSaveInitializer initializer) { }

    public bool Includes(IItemType type)
    {
        // An empty included list matches nothing, and the exclusions are checked only after the
        // first inclusion match.
        foreach (var inc in included)
        {
            if (inc.Includes(type))
            {
                foreach (var exc in excluded)
                {
                    if (exc.Includes(type))
                    {
                        return false;
                    }
                }
                return true;
            }
        }
        return false;
    }

    public void Visit(Action<IItemType> visitor)
    {
        // A type reached through two included filters is passed to the visitor twice.
        foreach (var inc in included) {
            inc.Visit(type =>
            {
                foreach (var exc in excluded)
                {
                    if (exc.Includes(type))
                    {
                        return;
                    }
                }
                visitor(type);
            });
        }
    }

    public string GetName()
    {
        return name;
    }

    public override string ToString()
    {
        return name;
    }
}
