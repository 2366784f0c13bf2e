/*
 * Shows a grid of item-count icons and a scrolling log of item events. Start collects the entries
 * to count: categories, and concrete types with no counted ancestor category. It then builds two
 * scroll lists whose display callbacks fill fixed pools of icons and labels. Refresh, which Update
 * calls every frame, recomputes the counts from the player faction, re-sorts both lists and has
 * them redraw.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;

public class UIItemsListWindowContents : UIWindowContents
{
	/// <summary>
	/// The grid has 4 × 6 = 24 icon slots, and the log shows 11 label rows at a time.
	/// </summary>
	public const int CountDisplayRows = 4;
	public const int CountDisplaysPerRow = 6;
	public const int LogDisplays = 11;

	public UIItemIconBehavior[] itemCountDisplays { get; private set; } = new UIItemIconBehavior[CountDisplayRows * CountDisplaysPerRow];
	public UIVerticalScrollList itemCountList { get; private set; }
	public UILabelBehavior[] logDisplays { get; private set; } = new UILabelBehavior[LogDisplays];
	public UIVerticalScrollList logList { get; private set; }

	/// <summary>
	/// Because this is a struct, Refresh copies each entry out, edits it and writes it back into
	/// the list.
	/// </summary>
	private struct ItemListEntry
	{
		public string name;
		public ItemCategory category;
		public IItemType type;
		public int count;
	}

	private List<ItemListEntry> entries = new List<ItemListEntry>();

	/// <summary>
	/// disp indexes the icon pool and entry indexes the sorted entries. The attached object is the
	/// category when there is one, otherwise the type, and ItemCountTooltip reads it back as an
	/// IItemFilter.
	/// </summary>
	public void DispItemCount(int disp, int entry)
	{
		ItemListEntry item = entries[entry];
		itemCountDisplays[disp].SetTexture(item.type.GetIcon());
		itemCountDisplays[disp].SetColor(item.type.GetIconColor());
		itemCountDisplays[disp].SetText(item.count.ToString());
		itemCountDisplays[disp].SetObject(item.category != null ? item.category : (object)item.type);
		itemCountDisplays[disp].SetWantsTooltips(true);
		itemCountDisplays[disp].SetRaycastTarget(true);
	}

	public void DispBlankItemCount(int disp)
	{
		itemCountDisplays[disp].SetTexture(ManagerBehavior.Instance.BlankTexture);
		itemCountDisplays[disp].SetColor(Color.white);
		itemCountDisplays[disp].SetText(null);
		itemCountDisplays[disp].SetObject(null);
		itemCountDisplays[disp].SetWantsTooltips(false);
		itemCountDisplays[disp].SetRaycastTarget(false);
	}

	public bool FilterEntry(int entry)
	{
		// Returns true for zero-count entries; Start passes this method to the count list as its
		// filter callback.
		return entries[entry].count == 0;
	}

	public void ItemCountTooltip(UIWindowBehavior window)
	{
		// If the hovered icon's object is not an IItemFilter, nothing is added. Otherwise every
		// type the filter includes with an available count above zero is listed by name under the
		// filter's name.
		IItemFilter filter = UIElementBehavior.current.obj as IItemFilter;
		if (filter != null)
		{
			List<IItemType> list = new List<IItemType>();

			foreach (var type in Manager<ItemManager>.Instance.types)
				if (filter.Includes(type) && Manager<FactionManager>.Instance.playerFaction.GetAvailableItemCount(type) > 0)
					list.Add(type);

			list.Sort((IItemType a, IItemType b) => a.GetName().CompareTo(b.GetName()));

			Manager<UIManager>.Instance.AddLabel(window, filter.GetName())
				.SetFontColor(ManagerBehavior.Instance.titleTextColor)
				.SetFontStyle(TMPro.FontStyles.Bold)
				.SetFontSize(16)
				.SizeHeightToContent()
				.SizeWidthToContent();
			foreach (IItemType itemType in list)
				Manager<UIManager>.Instance.AddLabel(window, itemType.GetName() + ": " + Manager<FactionManager>.Instance.playerFaction.GetAvailableItemCount(itemType))
					.SetWrapping(true)
					.SizeWidthToContent()
					.SizeHeightToContent();
		}
	}

	public void DispLogEntry(int disp, int entryIdx)
	{
		ItemLogEntry entry = Manager<ItemManager>.Instance.logEntries[entryIdx];
		// Alpha is min(1, (timestamp + 120 − now) / 5), so an entry 117 seconds old is drawn at
		// 0.6, and anything younger than 115 seconds is fully opaque.
		logDisplays[disp].SetText(entry.ToString()).SetFontColor(new Color(1, 1, 1, Mathf.Min(1f, (float)(entry.timestamp + 120f - Manager<TimeManager>.Instance.seconds) / 5f)));
		// The index is stored so DisplayLogTooltip can find the same log entry through
		// UIElementBehavior.current.index.
		logDisplays[disp].SetIndex(entryIdx);
		logDisplays[disp].SetWantsTooltips(entry.item != null);

		// Showing an entry clears its notify flag.
		if (entry.notify)
			entry.ClearNotify();
	}

	public void DispLogBlank(int disp)
	{
		logDisplays[disp].SetText("");
		logDisplays[disp].SetWantsTooltips(false);
	}

	public void DisplayLogTooltip(UIWindowBehavior window)
	{
		ItemLogEntry entry = Manager<ItemManager>.Instance.logEntries[UIElementBehavior.current.index];
		UIItemWindowContents.InstanceTooltip(window, entry.item);
	}

	protected override void Start()
	{
		base.Start();

		// A category is counted only if no ancestor also has showCount, so nested counted
		// categories do not appear twice.
		foreach (var category in Manager<ItemManager>.Instance.categories)
		{
			if (!category.showCount)
				continue;

			bool topLevel = true;
			for (ItemCategory parent = category.parent; parent != null; parent = parent.parent)
			{
				if (parent.showCount)
				{
					topLevel = false;
					break;
				}
			}

			if (topLevel)
			{
				ItemListEntry entry = new ItemListEntry();
				entry.category = category;
				entry.name = category.name;
				entries.Add(entry);
			}
		}
		// A concrete type is added only if no category in its chain has showCount; otherwise it is
		// already counted through that category.
		foreach (var type in Manager<ItemManager>.Instance.types)
		{
			if (!type.IsConcrete())
				continue;

			if (!type.definition.showCount)
				continue;

			bool topLevel = true;
			for (ItemCategory parent = type.definition.category; parent != null; parent = parent.parent)
			{
				if (parent.showCount)
				{
					topLevel = false;
					break;
				}
			}

			if (topLevel)
			{
				ItemListEntry entry = new ItemListEntry();
				entry.type = type;
				entry.name = type.GetName();
				entries.Add(entry);
			}
		}

		window.SetSpacing(14);
		window.SetRaycastTarget(false);

		itemCountList = (UIVerticalScrollList)Manager<UIManager>.Instance.AddVerticalScrollList(
				window,
				CountDisplayRows,
				DispItemCount,
				DispBlankItemCount,
				FilterEntry,
				true,
				UIVerticalScrollList.Direction.TopToBottom,
				CountDisplaysPerRow
			)
			.SetRaycastTarget(false);

		for (int row = 0; row < CountDisplayRows; row++)
		{
			var horiz = Manager<UIManager>.Instance.AddHorizontalGroup(itemCountList);
			// Slots are filled row by row, so row 2, column 3 goes to index 2 × 6 + 3 = 15.
			for (int col = 0; col < CountDisplaysPerRow; col++)
				itemCountDisplays[row * CountDisplaysPerRow + col] = (UIItemIconBehavior)Manager<UIManager>.Instance.AddItemIcon(horiz, (Item)null).EnableLowerText(false).SetWidth(39).SetHeight(47).SetTooltipProvider(ItemCountTooltip);
		}

		logList = (UIVerticalScrollList)Manager<UIManager>.Instance.AddVerticalScrollList(
				window,
				LogDisplays,
				DispLogEntry,
				DispLogBlank,
				null,
				true,
				UIVerticalScrollList.Direction.TopToBottom,
				1
			)
			.SetArrowsLeft(true)
			.SetRaycastTarget(false);

		for (int row = 0; row < LogDisplays; row++)
			logDisplays[row] = (UILabelBehavior)Manager<UIManager>.Instance.AddLabel(logList, "", true)
				.SetAlignment(TextAlignmentOptions.CaplineLeft)
				.SetOverflowMode(TextOverflowModes.Overflow)
				.SetTooltipProvider(DisplayLogTooltip)
				.SetWidth(200);

		Refresh();
	}

	/// <summary>
	/// The reset is skipped while the pointer is over the log, so the list is not reset under the
	/// user.
	/// </summary>
	public void ResetLogIfNotHovering()
	{
		if (logList != null && !logList.hovering)
			logList.Reset();
	}

	public override void Refresh()
	{
		base.Refresh();

		// With no player faction, counts and lists are left as they were.
		if (Manager<FactionManager>.Instance.playerFaction != null)
		{
			//find items
			for (int i = 0; i < entries.Count; i++)
			{
				var entry = entries[i];
				entry.count = 0;

				if (entry.category != null)
				{
					// Category entries also take their icon type from the faction, since
					// DispItemCount needs item.type for the texture and colour.
					entry.type = Manager<FactionManager>.Instance.playerFaction.GetAvailableItemTypeByFilter(entry.category);
					entry.count = Manager<FactionManager>.Instance.playerFaction.GetAvailableItemCountByFilter(entry.category);
				}
				else
					entry.count = Manager<FactionManager>.Instance.playerFaction.GetAvailableItemCountByFilter(entry.type);

				entries[i] = entry;
			}

			// Larger counts come first; among equal counts, the names are compared in reverse
			// order.
			entries.Sort((ItemListEntry a, ItemListEntry b) => b.count.CompareTo(a.count) * 2 + b.name.CompareTo(a.name));
			itemCountList.Refresh(entries.Count);

			// Log entries are sorted descending by Sort, then Prestige, then id, with weights of
			// 10000, 2 and 1 on the three comparisons.
			Manager<ItemManager>.Instance.logEntries.Sort((ItemLogEntry entry1, ItemLogEntry entry2) => entry2.Sort.CompareTo(entry1.Sort) * 10000 + entry2.Prestige.CompareTo(entry1.Prestige) * 2 + entry2.id.CompareTo(entry1.id));
			logList.Refresh(Manager<ItemManager>.Instance.logEntries.Count);
		}
	}

	protected override void Update()
	{
		base.Update();
		Refresh();
	}
}
