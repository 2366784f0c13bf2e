/*
 * Tests whether the remaining belongings include a prop of one of the listed types whose ownership
 * state matches the flag `included`. A match removes exactly one facet from the caller's list, and
 * that consumption is what the All and Any combiners rely on. Value queries come from the prop
 * types' minValue and maxValue fields.
 */
using System.Collections.Generic;
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UIElements;

public class ContainsPropSpecification : Specification
{
  public List<PropType> types = new List<PropType>();
  public bool included;

  public ContainsPropSpecification(OctDatGlobalInitializer initializer) : base(initializer)
  {
  }

  public override int GetMinValue()
  {
    if (types.Count > 0)
    {
      var min = int.MaxValue;
      foreach (var item in types)
      {
        // Floors the smallest type minimum. An empty list gives 0. Example: 2.7 gives 2 here,
        // while GetValueRange rounds it to 3.
        min = Mathf.FloorToInt(Mathf.Min(min, item.minValue));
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
      visualization = AddVisualization(visualizationParent, depth, name);
    }
    // Evaluate
    var success = false;
    // With no actor nothing is consumed, the result is false and the label stays uncoloured.
    if (actor != null)
    {
      // The list is walked backwards so that RemoveAt never shifts entries that have not been
      // checked yet.
      for (var i = remaining.Count - 1; i >= 0; i--)
      {
        var propFacet = remaining[i] as PropBelongingFacet;
        if (propFacet != null && types.Contains(propFacet.prop.type))
        {
          var owned = false;
          // A prop counts as owned only when its owner is the parent's owner and it is not rented
          // out.
          if (propFacet.owner == propFacet.parent.owner && !propFacet.forRent)
          {
            owned = true;
          }
          if (owned == included)
          {
            //Replacements
            var replacement = propFacet.prop.FirstReplaces(PropState.StartedOrCompleted);
            // A replacement whose type is also in the accepted list makes the loop skip this facet
            // and keep searching. A replacement of any other type is ignored.
            if (replacement != null && !types.Contains(replacement.type))
            {
              replacement = null;
            }
            if (replacement == null)
            {
              remaining.RemoveAt(i);
              success = true;
              break;
            }
          }
        }
      }
      if (visualization != null)
      {
        visualization.SetFontColor(success ? Color.green : Color.red);
      }
    }
    return success;
  }

  public override void GetValueRange(out int min, out int max)
  {
    if (!calculatedValue)
    {
      minValue = int.MaxValue;
      maxValue = 0;
      foreach (var item in types)
      {
        // Rounds the type values to the nearest integer. An empty list falls back to [0,0] on the
        // next line.
        minValue = Mathf.Min(minValue, Mathf.RoundToInt(item.minValue));
        maxValue = Mathf.Max(maxValue, Mathf.RoundToInt(item.maxValue));
      }
      minValue = Mathf.Min(minValue, maxValue);
      calculatedValue = true;
    }
    min = minValue;
    max = maxValue;
  }
}
