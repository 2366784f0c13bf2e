/*
 * A popup for picking item types from the item manager's type hierarchy, shown as an expandable
 * category tree in a scroll list that reuses ten fixed rows. The caller hands in the selection
 * list, which is edited in place, an optional relevance filter and change callbacks. The selection
 * must be set before Start, because Start ends in Refresh and the row drawing reads it. For each
 * hierarchy entry the scroll list consults FilterRow, then fills a row through DisplayRow or
 * DisplayBlankRow. The expand, toggle and select/deselect-all handlers change `expanded` or the
 * selection, then call Refresh to redraw.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class UIItemTypesSelectionPopupWindowContents : UIWindowContents
{
	public const int DisplayedRows = 10;

	private ItemIncludedDelegate relevant;
	private List<IItemType> selection;
	private Action onChange;

	/// <summary>
	/// Categories whose children are shown. A row stays listed only when every ancestor category is
	/// in this list.
	/// </summary>
	private List<ItemCategory> expanded = new List<ItemCategory>();
	private UIVerticalScrollList rowScroll;
	private UILayoutBehavior[] rows = new UILayoutBehavior[DisplayedRows];
	private UIPaddingBehavior[] rowPaddings = new UIPaddingBehavior[DisplayedRows];
	private UIIconButtonBehavior[] rowExpands = new UIIconButtonBehavior[DisplayedRows];
	private UILabelBehavior[] rowLabels = new UILabelBehavior[DisplayedRows];
	private UIToggleBehavior[] rowToggles = new UIToggleBehavior[DisplayedRows];
	private UILayoutBehavior allowHoriz;
	private UIButtonBehavior allowAllButton;
	private UIButtonBehavior disallowAllButton;
	private UIButtonBehavior destroyButton;

	public void SetRelevant(ItemIncludedDelegate relevant)
	{
		this.relevant = relevant;
	}

	public void SetSelection(List<IItemType> selection)
	{
		this.selection = selection;
	}

	public void AddOnChange(Action onChange)
	{
		this.onChange += onChange;
	}

	/// <summary>
	/// Reads the object of the hovered element. A category flagged as a subject, or a type that is
	/// a subject, shows its own opinions. Any other type shows the opinions of its related subject,
	/// with that subject's name added to the title. All other cases show no tooltip.
	/// </summary>
	public void DisplayTooltip(UIWindowBehavior popup)
	{
		if (Manager<UIManager>.Instance.tooltipElement.obj is ItemCategory cat)
		{
			if (cat.subject)
			{
				UIOpinionsWindowContents.InstanceTooltip(popup, cat, "Opinions");
			}
		}
		else if (Manager<UIManager>.Instance.tooltipElement.obj is IItemType type)
		{
			if (type.IsSubject())
			{
				UIOpinionsWindowContents.InstanceTooltip(popup, type, "Opinions");
			}
			else if (type.definition.relatedSubject != null)
			{
				UIOpinionsWindowContents.InstanceTooltip(popup, type.definition.relatedSubject, "Opinions (" + type.definition.relatedSubject.GetName() + ")");
			}
		}
	}

	/// <summary>
	/// disp is the reused row widget, 0 to 9, and entry is the index into typeHierarchy. The indent
	/// is 28 per ancestor, and the label width shrinks by the same amount. For example, a category
	/// with two ancestors gets padding 56 and label width 149.
	/// </summary>
	private void DisplayRow(int disp, int entry)
	{
		object disptype = Manager<ItemManager>.Instance.typeHierarchy[entry];

		if (disptype is ItemCategory cat)
		{
			int padding = 0;
			for (ItemCategory visit = cat.parent; visit != null; visit = visit.parent)
			{
				padding += 28;
			}
			rowPaddings[disp].SetWidth(padding);

			rowExpands[disp].SetHidden(false).SetObject(cat);
			rowExpands[disp].SetIcon(expanded.Contains(cat) ? ManagerBehavior.Instance.expandOpenedUISprite.texture : ManagerBehavior.Instance.expandClosedUISprite.texture);

			rowLabels[disp].SetText(cat.name).SetWidth(205 - padding).SetObject(disptype);
			
			int count = 0;
			bool any = false;
			bool all = true;
			// Walks the whole subtree, counting only relevant types. It stops early once both a
			// selected and an unselected type are found, because the result must then be Mixed.
			// The count can be partial at that point, but it is only read when `all` is still
			// true.
			void VisitCat(ItemCategory subCat)
			{
				foreach (ItemCategory child in subCat.children)
				{
					if (any && !all)
					{
						return; // no need to keep calcing
					}
					VisitCat(child);
				}
				foreach (IItemType type in subCat.types)
				{
					if (any && !all)
					{
						return; // no need to keep calcing
					}
					if (relevant == null || relevant(type))
					{
						count++;
						if (selection.Contains(type))
						{
							any = true;
						}
						else
						{
							all = false;
						}
					}
				}
			}
			VisitCat(cat);

			// A category with no relevant types keeps all true and count 0, so it falls through to
			// Off.
			if (all && count > 0)
			{
				rowToggles[disp].SetValue(UIToggleBehavior.Value.On);
			}
			else if (any)
			{
				rowToggles[disp].SetValue(UIToggleBehavior.Value.Mixed);
			}
			else
			{
				rowToggles[disp].SetValue(UIToggleBehavior.Value.Off);
			}
			rowToggles[disp].SetHidden(false).SetObject(cat);
		}
		else if (disptype is IItemType type)
		{
			int padding = 0;
			// Type rows count their own category as well as its ancestors, so a type sits one step
			// (28) deeper than its category.
			for (ItemCategory visit = type.definition.category; visit != null; visit = visit.parent)
			{
				padding += 28;
			}
			rowPaddings[disp].SetWidth(padding);

			rowExpands[disp].SetHidden(true).SetObject(null);

			rowLabels[disp].SetText(type.GetName()).SetWidth(205 - padding).SetObject(disptype);

			rowToggles[disp].SetValue(selection.Contains(type) ? UIToggleBehavior.Value.On : UIToggleBehavior.Value.Off).SetHidden(false).SetObject(type);
		}
	}
	private void DisplayBlankRow(int disp)
	{
		rowPaddings[disp].SetWidth(0);

		rowExpands[disp].SetHidden(true).SetObject(null);

		rowLabels[disp].SetText("").SetObject(null);

		rowToggles[disp].SetHidden(true).SetObject(null);
	}

	/// <summary>
	/// Returns true when the entry should not be listed. Category rows check their ancestors
	/// starting from the parent; type rows start from their own category. A single collapsed
	/// ancestor is enough to hide the row.
	/// </summary>
	private bool FilterRow(int entry)
	{
		// Visibility
		ItemCategory toTest = null;
		if (Manager<ItemManager>.Instance.typeHierarchy[entry] is ItemCategory cat)
		{
			toTest = cat.parent;
		}
		else if (Manager<ItemManager>.Instance.typeHierarchy[entry] is IItemType type)
		{
			toTest = type.definition.category;
		}
		while (toTest != null)
		{
			if (!expanded.Contains(toTest))
			{
				return true;
			}
			toTest = toTest.parent;
		}

		// With a filter set, a category is hidden unless some type anywhere in its subtree is
		// relevant, and a type is hidden unless it is relevant itself. Entries that are neither
		// pass.
		if (relevant != null)
		{
			bool IsRelevant(ItemCategory potCat)
			{
				foreach (IItemType type in potCat.types)
				{
					if (relevant(type))
					{
						return true;
					}
				}
				foreach (ItemCategory child in potCat.children)
				{
					if (IsRelevant(child))
					{
						return true;
					}
				}
				return false;
			}
			if (Manager<ItemManager>.Instance.typeHierarchy[entry] is ItemCategory catt)
			{
				return !IsRelevant(catt);
			}
			else if (Manager<ItemManager>.Instance.typeHierarchy[entry] is IItemType type)
			{
				return !relevant(type);
			}
		}

		return false;
	}

	#region Row Event Handlers

	/// <summary>
	/// Flips only the clicked category. Descendants keep their own expanded state, so they reappear
	/// as they were when the category is reopened. No onChange fires, because the selection is
	/// unchanged.
	/// </summary>
	private void ExpandRow()
	{
		ItemCategory cat = UIElementBehavior.current.obj as ItemCategory;
		if (expanded.Contains(cat))
		{
			expanded.Remove(cat);
		}
		else
		{
			expanded.Add(cat);
		}

		Refresh();
	}

	/// <summary>
	/// On adds only relevant types that are not already selected, which keeps the list free of
	/// duplicates. Any other value, Off or Mixed, removes the type, whether or not it is relevant.
	/// A category applies this to every type in its whole subtree, including collapsed children.
	/// </summary>
	private void ToggleRow(UIToggleBehavior.Value value)
	{
		void ToggleCategory(ItemCategory cat)
		{
			foreach (IItemType type in cat.types)
			{
				if (value == UIToggleBehavior.Value.On)
				{
					if (relevant == null)
					{
						if (!selection.Contains(type))
						{
							selection.Add(type);
						}
					}
					else if (relevant(type) && !selection.Contains(type))
					{
						selection.Add(type);
					}
				}
				else
				{
					selection.Remove(type);
				}
			}
			foreach (ItemCategory child in cat.children)
			{
				ToggleCategory(child);
			}
		}
		if (UIElementBehavior.current.obj is ItemCategory cat)
		{
			ToggleCategory(cat);
		}
		else if (UIElementBehavior.current.obj is IItemType type)
		{
			if (value == UIToggleBehavior.Value.On)
			{
				if (relevant == null)
				{
					if (!selection.Contains(type))
					{
						selection.Add(type);
					}
				}
				else if (relevant(type) && !selection.Contains(type))
				{
					selection.Add(type);
				}
			}
			else
			{
				selection.Remove(type);
			}
		}

		onChange?.Invoke();

		Refresh();
	}

	private void Close()
	{
		UnityEngine.Object.Destroy(window.gameObject);
	}

	#endregion

	/// <summary>
	/// Each row is laid out as padding, a 28x28 expand button, a label 205 wide and a toggle.
	/// DisplayRow resizes the padding and label to match.
	/// </summary>
	protected override void Start()
	{
		base.Start();

		rowScroll = Manager<UIManager>.Instance.AddVerticalScrollList(window, DisplayedRows, DisplayRow, DisplayBlankRow, FilterRow);

		for (int disp = 0; disp < DisplayedRows; disp++)
		{
			rows[disp] = Manager<UIManager>.Instance.AddHorizontalGroup(rowScroll).SetChildAlignment(TextAnchor.MiddleLeft);
			rowPaddings[disp] = (UIPaddingBehavior)Manager<UIManager>.Instance.AddPadding(rows[disp]).SetWidth(0);
			rowExpands[disp] = (UIIconButtonBehavior)Manager<UIManager>.Instance.AddIconButton(rows[disp], ExpandRow).SetHidden(true).SetWidth(28).SetHeight(28);
			rowLabels[disp] = (UILabelBehavior)Manager<UIManager>.Instance.AddLabel(rows[disp], "").SetWidth(205).SetTooltipProvider(DisplayTooltip);
			rowToggles[disp] = Manager<UIManager>.Instance.AddToggle(rows[disp], ToggleRow);
		}

		allowHoriz = Manager<UIManager>.Instance.AddHorizontalGroup(window);
		disallowAllButton = (UIButtonBehavior)Manager<UIManager>.Instance.AddButton(allowHoriz, "Deselect All", DeselectAll).SetWidth(140);
		allowAllButton = (UIButtonBehavior)Manager<UIManager>.Instance.AddButton(allowHoriz, "Select All", SelectAll).SetWidth(140);
		Manager<UIManager>.Instance.AddButton(window, "Close", Close).SetWidth(280);

		Refresh();
	}

	/// <summary>
	/// Clears first, so previously selected types that are not relevant are dropped rather than
	/// kept.
	/// </summary>
	private void SelectAll()
	{
		selection.Clear();
		foreach (IItemType type in Manager<ItemManager>.Instance.types)
		{
			if (relevant == null)
			{
				selection.Add(type);
			} 
			else if (relevant(type))
			{
				selection.Add(type);
			}
		}

		onChange?.Invoke();

		Refresh();
	}

	private void DeselectAll()
	{
		selection.Clear();

		onChange?.Invoke();

		Refresh();
	}

	/// <summary>
	/// Passes the full hierarchy count; FilterRow decides which of those entries appear.
	/// </summary>
	public override void Refresh()
	{
		base.Refresh();

		rowScroll.Refresh(Manager<ItemManager>.Instance.typeHierarchy.Count);
	}
}
