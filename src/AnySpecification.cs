/*
 * Decides whether at least one child specification matches. Each child is tried on its own fresh
 * copy of the remaining facets, so a failed or discarded attempt never affects the caller. The
 * copy from the first child that succeeds replaces the caller's list. Every other copy goes back
 * to the shared workspace pool. Value queries take the lowest minimum and the highest maximum over
 * the children.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UIElements;

public class AnySpecification : Specification
{
  public List<Specification> of = new List<Specification>();

  public AnySpecification(OctDatGlobalInitializer initializer) : base(initializer)
  {
  }

  public override int GetMinValue()
  {
    // The smallest child minimum wins. An empty list gives 0 rather than int.MaxValue.
    if (of.Count > 0)
    {
      var min = int.MaxValue;
      foreach (var item in of)
      {
        min = Mathf.Min(min, item.GetMinValue());
      }
      return min;
    }
    return 0;
  }

  public override bool Evaluate(Actor actor, ref List<BelongingFacet> remaining, int depth, UIElementBehavior visualizationParent)
  {
    // Visualization
    UILabelBehavior visualization = null;
    if (visualizationParent != null)
    {
      visualization = AddVisualization(visualizationParent, depth, "Any of");
    }
    // Evaluate
    var foundAny = false;
    List<BelongingFacet> largestMatch = null;
    // Check children without modifying remaining list
    foreach (var item in of)
    {
      // Every child starts from the same unconsumed state. A facet taken by one child therefore
      // never affects the test of another child.
      var local = AllocWorkspace();
      local.AddRange(remaining);
      if (item.Evaluate(actor, ref local, depth + 1, visualizationParent))
      {
        foundAny = true;
        // Only the first successful copy is kept. Copies from later successes, which happen only
        // while visualizing, are returned to the pool.
        if (largestMatch == null) largestMatch = local;
        else ReleaseWorkspace(local);
        if (visualization != null)
        {
          // continue to evaluate other items so they are visualized too
          continue;
        }
        break;
      }
      else
      {
        ReleaseWorkspace(local);
      }
    }
    // Update remaining with local if succeeded
    if (foundAny)
    {
      ReleaseWorkspace(remaining);
      // The old list is released before the caller takes over the kept copy.
      remaining = largestMatch;
    }
    if (actor != null && visualization != null)
    {
      visualization.SetFontColor(foundAny ? Color.green : Color.red);
    }
    return foundAny;
  }

  public override void GetValueRange(out int min, out int max)
  {
    if (!calculatedValue)
    {
      minValue = int.MaxValue;
      maxValue = 0;
      foreach (var item in of)
      {
        item.GetValueRange(out var itemMin, out var itemMax);
        minValue = Mathf.Min(minValue, itemMin);
        maxValue = Mathf.Max(maxValue, itemMax);
      }
      // With an empty list minValue is still int.MaxValue here, so this line pulls it down to 0,
      // which gives [0,0]. Example: children [2,5] and [4,9] give [2,9].
      minValue = Mathf.Min(minValue, maxValue);
      calculatedValue = true;
    }
    min = minValue;
    max = maxValue;
  }
}
