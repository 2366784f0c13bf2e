/*
 * Builds the tooltip for a belonging. It shows the name, the ownable parent it is included in, its
 * base value and what it includes, the final value, and rental details. InstanceTooltip attaches
 * the contents to a popup and sets belonging and nested, which Start then reads. Prop children and
 * prop value sources are merged per PropType and shown as icons, highest value first. Other
 * children are drawn as nested copies of this tooltip. The first section that needs it adds the
 * "Base Value" and "Includes:" rows, and that also renames the last row to "Final Value".
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class ComplexBelongingTooltipWindowContents : UIWindowContents
{
	private bool nested;
	private BelongingFacet belonging;
	
	protected override void Start()
	{
		base.Start();
		
		if (nested)
		{
			// Nested tooltips clear their window colour so only the enclosing tooltip's background
			// shows.
			window.SetColor(Color.clear);
		}
		
		Manager<UIManager>.Instance.AddLabel(window, belonging.GetName()).SetFontColor(
			ManagerBehavior.Instance.titleTextColor).SetFontStyle(TMPro.FontStyles.Bold);
		
		// Only the top-level tooltip shows the parent, and only for an inherited belonging of an
		// ownable parent; a nested tooltip already sits inside its parent's tooltip.
		if (!nested && belonging.parent != null && belonging.parent.IsOwnable() && belonging.IsInherited())
		{
			Manager<UIManager>.Instance.AddLabel(window, "Included in:").SizeWidthToContent();
			
			var headerVert = Manager<UIManager>.Instance.AddVerticalGroup(window);
			headerVert.SetPadding(new RectOffset(16, 0, 0, 0));
			
			Manager<UIManager>.Instance.AddItemIcon(headerVert, belonging.parent.GetIconTexture(), 
				belonging.parent.GetIconText()).SetValue(belonging.parent.GetIconValueText(true)).SetColor(belonging.parent.GetIconColor());
		}
		
		bool showedComplexHeader = false;
		UILayoutBehavior includesHoriz = null;
		
		Dictionary<PropType, PropEntry> propValues = new Dictionary<PropType, PropEntry>();
		
		if (belonging.children != null)
		{
			foreach (var child in belonging.children)
			{
				if (child is PropBelongingFacet propFacet)
				{
					// A missing key leaves entry at its default (count 0, value 0), so the first
					// prop of a type starts from zero.
					propValues.TryGetValue(propFacet.prop.type, out var entry);
					entry.count++;
					entry.value += propFacet.GetValue(false);
					// PropEntry is a struct, so the changed copy must be written back or the total
					// is lost.
					propValues[propFacet.prop.type] = entry;
				}
			}
		}
		
		if (belonging.valueSources != null)
		{
			foreach (var source in belonging.valueSources)
			{
				if (source.source is PropType propType)
				{
					propValues.TryGetValue(propType, out var entry);
					// Value sources add their own count rather than one each, so a source with
					// count 3 and value 9 adds 3 and 9 to that prop's totals.
					entry.count += source.count;
					entry.value += source.value;
					propValues[propType] = entry;
				}
			}
		}
		
		if (propValues.Count > 0)
		{
			ShowComplexHeaderOnce();
			
			var keys = new List<PropType>();
			keys.AddRange(propValues.Keys);
			// Sorts descending by summed value: entries worth 5 and 12 are shown as 12 then 5.
			keys.Sort((a, b) => propValues[b].value.CompareTo(propValues[a].value));
			
			foreach (var prop in keys)
			{
				var entry = propValues[prop];
				
				// includesHoriz is never null here because ShowComplexHeaderOnce above has just
				// created it.
				Manager<UIManager>.Instance.AddItemIcon(includesHoriz, prop.iconTexture,
					entry.count.ToString()).SetValue(Mathf.RoundToInt(entry.value).ToString());
			}
		}
		
		if (belonging.children != null)
		{
			UILayoutBehavior includesVert = null;
			
			foreach (var child in belonging.children)
			{
				if (!(child is PropBelongingFacet))
				{
					ShowComplexHeaderOnce();
					
					if (includesVert == null)
					{
						includesVert = Manager<UIManager>.Instance.AddVerticalGroup(window);
						includesVert.SetPadding(new RectOffset(16, 0, 0, 0));
						includesVert.SetSpacing(8f);
					}
					
					// Each non-prop child gets a full nested tooltip with nested set, so its own
					// children recurse the same way.
					InstanceTooltip(Manager<UIManager>.Instance.AddWindow(includesVert), child, true);
				}
			}
		}
		
		// Reads showedComplexHeader, so it must run after both include sections have had a chance
		// to add the header.
		var label = Manager<UIManager>.Instance.AddLabel(AddLabeledRow(showedComplexHeader ? "Final Value" : "Value"), belonging.GetValue(true).ToString() + "c");
		
		label.SetFontColor(ManagerBehavior.Instance.valueColor);
		
		label.SizeWidthToContent();
		
		// Captures showedComplexHeader and includesHoriz from Start, so the header rows are added
		// at most once whichever section calls it first.
		void ShowComplexHeaderOnce()
		{
			if (!showedComplexHeader)
			{
				showedComplexHeader = true;
				
				Manager<UIManager>.Instance.AddLabel(AddLabeledRow("Base Value"), belonging.GetBaseValue().ToString() + "c").SetFontColor(ManagerBehavior.Instance.valueColor).SizeWidthToContent();
				Manager<UIManager>.Instance.AddLabel(window, "Includes:").SizeWidthToContent();
				
				includesHoriz = Manager<UIManager>.Instance.AddHorizontalGroup(window);
				includesHoriz.SetPadding(new RectOffset(16, 0, 0, 0));
			}
		}
		
		if (belonging.forRent)
		{
			Manager<UIManager>.Instance.AddPadding(window).SetHeight(8f);
			
			if (belonging.renter != null)
			{
				Manager<UIManager>.Instance.AddLabel(AddLabeledRow("Rented By"), belonging.renter.actor.GetName()).SizeWidthToContent();
				Manager<UIManager>.Instance.AddLabel(AddLabeledRow("Rented At"), UIManager.ColorText(belonging.ActualRentPerDay().ToString("0.##") + "c", ManagerBehavior.Instance.valueColor) + " / day").SizeWidthToContent();
				Manager<UIManager>.Instance.AddLabel(AddLabeledRow("Rented For"), Manager<TimeManager>.Instance.TimeBetween(belonging.rentedAt, Manager<TimeManager>.Instance.seconds)).SizeWidthToContent();
				Manager<UIManager>.Instance.AddLabel(AddLabeledRow("Rent Due"), UIManager.ColorText(belonging.RentDue() + "c", ManagerBehavior.Instance.valueColor)).SizeWidthToContent();
			}
			else
			{
				Manager<UIManager>.Instance.AddLabel(AddLabeledRow("For Rent"), UIManager.ColorText(belonging.ActualRentPerDay().ToString("0.##") + "c", ManagerBehavior.Instance.valueColor) + " / day").SizeWidthToContent();
			}
		}
	}
	
	/// <summary>
	/// A null belonging returns without creating any contents.
	/// </summary>
	public static void InstanceTooltip(UIWindowBehavior popup, BelongingFacet belonging, bool nested = false)
	{
		if (belonging == null)
			return;
		
		var tooltip = popup.InstanceContents<ComplexBelongingTooltipWindowContents>();
		
		tooltip.belonging = belonging;
		tooltip.nested = nested;
		
	}
	
	/// <summary>
	/// Per-PropType accumulator of how many props were merged and their summed value.
	/// </summary>
	private struct PropEntry
	{
		public int count;
		public float value;
	}
}
