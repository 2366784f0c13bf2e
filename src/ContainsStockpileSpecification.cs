/*
 * Tests whether the remaining belongings include a stockpile of at least a given size. The
 * stockpile must either be a plain one owned by the parent, or, when `included` is false, one that
 * has rules or belongs to someone else. A match removes one facet. The minimum value and the value
 * range both come from the prestige of the required size.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UIElements;

public class ContainsStockpileSpecification : Specification
{
  public int size;
  public bool included;

  public ContainsStockpileSpecification(OctDatGlobalInitializer initializer) : base(initializer)
  {
  }

  public override int GetMinValue()
  {
    return StockpileBelongingFacet.SizeToPrestige(size);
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
    if (actor != null)
    {
      for (var i = remaining.Count - 1; i >= 0; i--)
      {
        if (remaining[i] is StockpileBelongingFacet stockpileFacet)
        {
          // A size of 0 accepts any stockpile. Otherwise the stockpile's tile count must reach the
          // required size. Example: size 4 accepts 4 or more tiles.
          if (size == 0 || stockpileFacet.stockpile.tileIndex.Count >= size)
          {
            if (included)
            {
              // Counts as included only when the stockpile has no rules and the facet's owner is
              // the parent's owner.
              if (!stockpileFacet.stockpile.settings.HasRules() && stockpileFacet.owner == stockpileFacet.parent.owner)
              {
                remaining.RemoveAt(i);
                success = true;
                break;
              }
            }
            else
            {
              // In the excluded case either condition is enough: the stockpile has rules, or it
              // belongs to a different owner.
              if (stockpileFacet.stockpile.settings.HasRules())
              {
                remaining.RemoveAt(i);
                success = true;
                break;
              }
              else if (stockpileFacet.owner != stockpileFacet.parent.owner)
              {
                remaining.RemoveAt(i);
                success = true;
                break;
              }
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
      // The range collapses to a single value, because the prestige depends only on the configured
      // size.
      minValue = maxValue = StockpileBelongingFacet.SizeToPrestige(size);
      calculatedValue = true;
    }
    min = minValue;
    max = maxValue;
  }
}
