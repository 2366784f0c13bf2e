/*
 * Holds which items one storage provider accepts, along with its for-sale and junk-heap flags and
 * a priority. Accepted items are a set of filters that mixes categories and concrete item types,
 * where a category stands for its whole subtree. Allow and Prevent keep the set compact: they
 * merge a fully allowed category into one entry and split an allowed category back into pieces
 * when part of it is refused. Changes to filters or flags end with the provider's SettingsChanged.
 * A static clipboard lets one filter set be copied and pasted onto every selected storage.
 */
using System;
using System.Collections.Generic;

public class StorageSettings
{
	public IStorageProvider provider { get; private set; }

	public void SetPriority(int priority)
	{
		this.priority = priority;
	}

	/// <summary>
	/// The clipboard is static, so it is shared by every storage.
	/// </summary>
	public static void ClearClipboard()
	{
		StorageSettings.clipboard.Clear();
	}

	public void Copy()
	{
		StorageSettings.clipboard.Clear();
		// Copies the filter set, so later edits to this storage do not reach the clipboard.
		StorageSettings.clipboard.UnionWith(this.allowed);
	}

	/// <summary>
	/// Pasting replaces the allowed set and then calls SettingsChanged.
	/// </summary>
	private void Paste()
	{
		this.allowed.Clear();
		this.allowed.UnionWith(StorageSettings.clipboard);
		this.provider.SettingsChanged();
	}

	public static void PasteAll()
	{
		foreach (ActorBehavior actorBehavior in Manager<SelectionManager>.Instance.selected)
		{
			IStorageProvider storageProvider;
			if ((storageProvider = StockpileManager.StorageFromSelected(actorBehavior)) != null)
			{
				// Selected actors with no storage found are skipped.
				storageProvider.settings.Paste();
			}
		}
	}

	public bool HasAllowed()
	{
		return this.allowed.Count > 0;
	}

	public bool IsAllowed(IItemType type)
	{
		// Checks direct membership first, then any entry that includes the type, such as an
		// allowed category above it.
		if (this.allowed.Contains(type))
		{
			return true;
		}
		foreach (IItemFilter itemFilter in this.allowed)
		{
			if (itemFilter.Includes(type))
			{
				return true;
			}
		}
		return false;
	}

	public void Allow(IItemType type)
	{
		// An already allowed type is not added again, but the tip and SettingsChanged still fire.
		if (!this.IsAllowed(type))
		{
			this.allowed.Add(type);
			if (type.definition.category != null)
			{
				this.MaybeCollapseCategory(type.definition.category);
			}
		}
		Manager<TipsManager>.Instance.PerformedAction("Oct.Tips.Stockpiles.Allow");
		this.provider.SettingsChanged();
	}

	/// <summary>
	/// Collapses only when every child category and every concrete type is itself in the set.
	/// Example: Food has children Meat and Veg and the concrete type Bread; once all three are
	/// allowed they are replaced by Food, and the check repeats for Food's parent.
	/// </summary>
	private void MaybeCollapseCategory(ItemCategory cat)
	{
		foreach (ItemCategory child in cat.children)
		{
			if (!this.allowed.Contains(child))
			{
				return;
			}
		}
		foreach (IItemType itemType in cat.types)
		{
			if (itemType.IsConcrete() && !this.allowed.Contains(itemType))
			{
				return;
			}
		}
		foreach (ItemCategory child in cat.children)
		{
			this.allowed.Remove(child);
		}
		foreach (IItemType itemType in cat.types)
		{
			this.allowed.Remove(itemType);
		}
		this.allowed.Add(cat);
		if (cat.parent != null)
		{
			this.MaybeCollapseCategory(cat.parent);
		}
	}

	public void Allow(ItemCategory category)
	{
		if (!this.allowed.Contains(category))
		{
			// Clearing the subtree first leaves no entries that the category would make redundant.
			this.RemoveAllChildrenAndTypes(category);
			this.allowed.Add(category);
		}
		Manager<TipsManager>.Instance.PerformedAction("Oct.Tips.Stockpiles.Allow");
		this.provider.SettingsChanged();
	}

	private void RemoveAllChildrenAndTypes(ItemCategory cat)
	{
		this.allowed.Remove(cat);
		foreach (ItemCategory category in cat.children)
		{
			this.RemoveAllChildrenAndTypes(category);
		}
		foreach (IItemType item in cat.types)
		{
			this.allowed.Remove(item);
		}
	}

	public void Prevent(IItemType type)
	{
		if (this.allowed.Contains(type))
		{
			this.allowed.Remove(type);
		}
		else
		{
			// Removes the first entry that includes the type, and the loop breaks right after the
			// removal because the set cannot be changed while it is being enumerated.
			foreach (IItemFilter itemFilter in this.allowed)
			{
				if (itemFilter.Includes(type))
				{
					this.allowed.Remove(itemFilter);
					ItemCategory itemCategory = itemFilter as ItemCategory;
					if (itemCategory != null)
					{
						this.AddCategoryButExcludeType(itemCategory, type);
						break;
					}
					break;
				}
			}
		}
		this.provider.SettingsChanged();
	}

	private void AddCategoryButExcludeType(ItemCategory potCat, IItemType type)
	{
		// Rebuilds the category minus one type: subcategories that do not hold the type go back
		// whole, one that holds it is split further, and concrete types other than the excluded
		// one are added. With Food holding Meat, Veg and Bread, preventing Bread leaves Meat, Veg
		// and Food's other concrete types.
		if (!potCat.Includes(type))
		{
			this.allowed.Add(potCat);
			return;
		}
		foreach (ItemCategory child in potCat.children)
		{
			this.AddCategoryButExcludeType(child, type);
		}
		foreach (IItemType itemType in potCat.types)
		{
			if (itemType.IsConcrete() && itemType != type)
			{
				this.allowed.Add(itemType);
			}
		}
	}

	public void Prevent(ItemCategory category)
	{
		if (this.allowed.Contains(category))
		{
			this.allowed.Remove(category);
		}
		else
		{
			// If the category is not in the set, an allowed ancestor may cover it, so that
			// ancestor is first split into its other parts; then any entries inside the category
			// are removed.
			if (category.parent != null)
			{
				this.CheckAndBreakParentOut(category.parent, category);
			}
			this.RemoveAllChildrenAndTypes(category);
		}
		this.provider.SettingsChanged();
	}

	/// <summary>
	/// Walks up until it finds an allowed ancestor and removes it. Each level on the way back down
	/// then adds its children except the one on the path, plus its concrete types. Example: A is
	/// allowed, A contains B, and B contains C. Preventing C adds A's children other than B, then
	/// B's children other than C. Returns whether an ancestor was split.
	/// </summary>
	private bool CheckAndBreakParentOut(ItemCategory cat, ItemCategory ignore)
	{
		bool brokenOut = false;
		if (this.allowed.Contains(cat))
		{
			this.allowed.Remove(cat);
			brokenOut = true;
		}
		else if (cat.parent != null && this.CheckAndBreakParentOut(cat.parent, cat))
		{
			brokenOut = true;
		}
		if (brokenOut)
		{
			foreach (ItemCategory child in cat.children)
			{
				if (child != ignore)
				{
					this.allowed.Add(child);
				}
			}
			foreach (IItemType itemType in cat.types)
			{
				if (itemType.IsConcrete())
				{
					this.allowed.Add(itemType);
				}
			}
			return true;
		}
		return false;
	}

	public StorageSettings(IStorageProvider provider)
	{
		this.provider = provider;
	}

	public StorageSettings(OctSaveInitializer initializer)
	{
	}

	public bool HasRules()
	{
		return this.IsForSale() || this.IsJunkHeap() || this.HasAllowed();
	}

	public void SetForSale(bool forSale)
	{
		this.forSale = forSale;
		// For sale and junk heap exclude each other: turning one on turns the other off, while
		// turning one off leaves the other alone.
		if (forSale)
		{
			this.junkHeap = false;
		}
		this.provider.SettingsChanged();
	}

	public bool IsForSale()
	{
		return this.forSale;
	}

	public void SetJunkHeap(bool junkHeap)
	{
		this.junkHeap = junkHeap;
		if (junkHeap)
		{
			this.forSale = false;
		}
		this.provider.SettingsChanged();
	}

	public bool IsJunkHeap()
	{
		return this.junkHeap;
	}

	/// <summary>
	/// Allows everything with the fewest entries: each root category, plus each concrete type that
	/// has no category.
	/// </summary>
	public void AllowAll()
	{
		this.allowed.Clear();
		foreach (ItemCategory itemCategory in Manager<ItemManager>.Instance.categories)
		{
			if (itemCategory.parent == null)
			{
				this.allowed.Add(itemCategory);
			}
		}
		foreach (IItemType itemType in Manager<ItemManager>.Instance.types)
		{
			if (itemType.definition.category == null && itemType.IsConcrete())
			{
				this.allowed.Add(itemType);
			}
		}
		this.provider.SettingsChanged();
	}

	public bool ItemIsAllowed(Item item)
	{
		if (item.inActor != null && item.inActor.ignored)
		{
			return false;
		}
		if (this.provider.belonging == null)
		{
			return false;
		}
		// Player-owned storage needs the junk and for-sale flags to match exactly and the type to
		// be allowed, so an empty set accepts nothing. Other storage accepts only items with the
		// same owner, and there an empty set accepts all of them.
		if (Manager<FactionManager>.Instance.playerFaction != null && this.provider.belonging.owner == Manager<FactionManager>.Instance.playerFaction.belongings)
		{
			return item.junk == this.junkHeap && item.forSale == this.forSale && this.IsAllowed(item.type);
		}
		return item.belonging != null && item.belonging.owner == this.provider.belonging.owner && (this.allowed.Count <= 0 || this.IsAllowed(item.type));
	}

	private void IncreasePriority()
	{
		// IncreasePriority lowers the number and wraps from 1 to 9, so 1 becomes 9;
		// DecreasePriority wraps from 9 to 1.
		int priority = this.priority - 1;
		this.priority = priority;
		if (priority < 1)
		{
			this.priority = 9;
		}
	}

	private void DecreasePriority()
	{
		int priority = this.priority + 1;
		this.priority = priority;
		if (priority > 9)
		{
			this.priority = 1;
		}
	}

	public int priority { get; private set; } = 5;

	public bool CanAddToSelection(StorageSettings selected)
	{
		// Storages can be selected together only when faction ownership, the junk-heap flag and
		// the filter set all match.
		return this.provider.belonging.IsFactionOwned() == selected.provider.belonging.IsFactionOwned() && this.junkHeap == selected.junkHeap && this.allowed.SetEquals(selected.allowed);
	}

	private static HashSet<IItemFilter> clipboard = new HashSet<IItemFilter>();

	private HashSet<IItemFilter> allowed = new HashSet<IItemFilter>();

	private bool forSale;

	private bool junkHeap;
}
