/*
 * Decides whether every child specification matches, letting the children use up facets from one
 * shared copy of the remaining list. Evaluate hands a pooled workspace list down the children in
 * order, so a facet taken by one child can't satisfy a later one. The caller's list is replaced
 * only when all children pass. GetMinValue and GetValueRange add up the children's values, and the
 * range is cached after the first call.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UIElements;

public class AllSpecification : Specification
{
  public List<Specification> of = new List<Specification>();

  public AllSpecification(OctDatGlobalInitializer initializer) : base(initializer)
  {
  }

  /// <summary>
  /// Example: children with minimums 2 and 3 give 5. An empty list gives 0.
  /// </summary>
  public override int GetMinValue()
  {
    var min = 0;
    foreach (var item in of)
    {
      min += item.GetMinValue();
    }
    return min;
  }

  public override bool Evaluate(Actor actor, ref List<BelongingFacet> remaining, int depth, UIElementBehavior visualizationParent)
  {
    // Visualization
    UILabelBehavior visualization = null;
    if (visualizationParent != null)
    {
      visualization = AddVisualization(visualizationParent, depth, "All of");
    }
    // Evaluate
    var foundAll = true;
    // The children remove facets from this copy. The caller's list stays untouched until every
    // child has passed.
    var local = AllocWorkspace();
    local.AddRange(remaining);
    // Check children without modifying remaining list
    foreach (var item in of)
    {
      if (!item.Evaluate(actor, ref local, depth + 1, visualizationParent))
      {
        foundAll = false;
        // While a visualization is being built, the loop keeps going after a failure so that every
        // child gets its own label.
        if (visualization == null)
        {
          // don't have to evaluate any more items, algorithm only cares about whether specification matched or not
          break;
        }
      }

    }
    // Update remaining with local if succeeded
    if (foundAll)
    {
      // On success the caller's old list goes back to the pool and the caller now owns the
      // consumed copy through the ref parameter.
      ReleaseWorkspace(remaining);
      remaining = local;
      if (visualization != null)
      {
        visualization.SetFontColor(Color.green);
      }
    }
    else
    {
      // On failure only the copy is released, so the caller's remaining list is exactly as it was.
      ReleaseWorkspace(local);
      if (actor != null && visualization != null)
      {
        visualization.SetFontColor(Color.red);
      }
    }
    return foundAll;
  }

  public override void GetValueRange(out int min, out int max)
  {
    // The range is worked out once and then served from the cache. Example: child ranges [2,5] and
    // [1,3] give [3,8]. An empty list gives [0,0].
    if (!calculatedValue)
    {
      minValue = 0;
      maxValue = 0;
      foreach (var item in of)
      {
        item.GetValueRange(out var itemMin, out var itemMax);
        minValue += itemMin;
        maxValue += itemMax;
      }
      calculatedValue = true;
    }
    min = minValue;
    max = maxValue;
  }
}
