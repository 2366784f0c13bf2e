/*
 * Display side of a stacked item. It collects child objects named num01, num02 and so on, in
 * order, then shows a share of them that matches how full the stack is. ToggleSubObjects is called
 * again whenever the stack's count changes.
 */
using UnityEngine;
using System.Collections.Generic;

public class StackedItemBehavior : ItemBehavior
{
    public List<GameObject> numObjects;

    public void EnumerateNumObjects()
    {
        bool found = false;
        int i = 0;
        // Each pass scans every child for the next number, and the loop ends at the first pass
        // that finds nothing.
        while (true)
        {
            found = false;
            for (int c = 0; c < transform.childCount; ++c)
            {
                var child = transform.GetChild(c);
                // Matching stops at the first missing index, so numbering must be contiguous from
                // 01. A name must be at least five characters long to match.
                if (child.name.Length >= 5 && child.name.Substring(0, 5) == "num" + (i + 1).ToString("00"))
                {
                    i++;
                    // Created lazily, so a model with no numbered children keeps it null and
                    // ToggleSubObjects does nothing.
                    if (numObjects == null)
                    {
                        numObjects = new List<GameObject>();
                    }
                    numObjects.Add(child.gameObject);
                    found = true;
                    break;
                }
            }
            if (!found)
            {
                break;
            }
        }
    }

    public override void ToggleSubObjects()
    {
        if (numObjects != null)
        {
            // Shows every object when there is no stacked item to measure.
            int shown = numObjects.Count;
            if (itemActor != null)
            {
                StackedItem stacked = itemActor.item as StackedItem;
                if (stacked != null)
                {
                    if (itemActor.item.partial)
                    {
                        // A partial stack shows as many as the recipe yields.
                        shown = stacked.recipe.@yield;
                    }
                    else
                    {
                        // Rounded share of objects: 3 of 10 instances over 4 objects gives 1.2,
                        // which rounds to 1.
                        shown = Mathf.RoundToInt(((float)stacked.instances.Count / stacked.stackedType.stackLimit) * numObjects.Count);
                    }
                }
            }
            // At least one object stays visible, even for an empty stack.
            shown = Mathf.Max(shown, 1);
            for (int i = 0; i < numObjects.Count; ++i)
            {
                bool show = i < shown;
                // Only actual changes mark the renderers dirty.
                if (numObjects[i].activeSelf != show)
                {
                    numObjects[i].SetActive(show);
                    RenderersDirty();
                }
            }
        }
    }
}
