/*
 * Tests whether the remaining belongings include a room of one of the listed types whose ownership
 * state matches the flag `included`. A match removes exactly one facet. The label's tooltip shows
 * the first listed room type. The value range combines the room types' own ranges, and the minimum
 * value comes from the base class default of 0.
 */
using System.Collections.Generic;
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UIElements;

public class ContainsRoomSpecification : Specification
{
  public List<RoomType> types = new List<RoomType>();
  public bool included;

  public ContainsRoomSpecification(OctDatGlobalInitializer initializer) : base(initializer)
  {
  }

  public override bool Evaluate(Actor actor, ref List<BelongingFacet> remaining, int depth, UIElementBehavior visualizationParent)
  {
    // Visualization
    UILabelBehavior visualization = null;
    if (visualizationParent != null)
    {
      visualization = AddVisualization(visualizationParent, depth, name);
      visualization.SetTooltipProvider((popup) => { SpecificationsTooltipWindowContents.InstanceTooltip(popup, types[0]); });
    }
    // Evaluate
    var success = false;
    if (actor != null)
    {
      // The list is walked backwards so that removals don't skip entries that have not been
      // checked yet.
      for (var i = remaining.Count - 1; i >= 0; i--)
      {
        var roomFacet = remaining[i] as RoomBelongingFacet;
        if (roomFacet != null && types.Contains(roomFacet.room.type))
        {
          var owned = false;
          // A room counts as owned only when its owner is the parent's owner, it isn't rented, and
          // it isn't a cell. A cell therefore always counts as not owned.
          if (roomFacet.owner == roomFacet.parent.owner && !roomFacet.forRent && !roomFacet.room.cell)
          {
            owned = true;
          }
          if (owned == included)
          {
            // At most one room facet is consumed per evaluation, so two room requirements of the
            // same type need two separate rooms.
            remaining.RemoveAt(i);
            success = true;
            break;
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
        item.GetValueRange(out var itemMin, out var itemMax);
        minValue = Mathf.Min(minValue, itemMin);
        maxValue = Mathf.Max(maxValue, itemMax);
      }
      // An empty type list leaves min at int.MaxValue, and this line pulls it down to the max of
      // 0.
      minValue = Mathf.Min(minValue, maxValue);
      calculatedValue = true;
    }
    min = minValue;
    max = maxValue;
  }
}
