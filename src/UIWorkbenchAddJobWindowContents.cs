/*
 * Shows a cascading menu of recipes that can be queued at one workbench, one window per item
 * category level. Start collects the categories whose parent is this window's category and the
 * matching recipes. CollapseCategoryCheck inlines a subcategory that holds a single visible recipe
 * as a plain recipe button; otherwise the subcategory becomes a "Name >" button. Hovering or
 * clicking that button opens a child window of the same type for the subcategory, linked through
 * parent and child so closing cascades down. Clicking a recipe queues it, closes all popups and
 * opens the job details through the prop window.
 */
using UnityEngine;
using System.Collections.Generic;
using UnityEngine.UI;
using TMPro;

public class UIWorkbenchAddJobWindowContents : UIWindowContents
{
	public UIWorkbenchPropWindowContents propWindow { get; private set; }

	public void SetPropWindow (UIWorkbenchPropWindowContents propWindow)
	{
		this.propWindow = propWindow;
	}

	public UIWorkbenchAddJobWindowContents parent { get; private set; }

	public void SetParent (UIWorkbenchAddJobWindowContents parent)
	{
		this.parent = parent;
	}

	public WorkbenchPropActor workbench { get; private set; }
	public void SetWorkbench (WorkbenchPropActor workbench)
	{
		this.workbench = workbench;
	}

	public ItemCategory category { get; private set; }
	public void SetCategory (ItemCategory category)
	{
		this.category = category;
	}

	/// <summary>
	/// The one popout currently open from this window; opening another closes it first.
	/// </summary>
	public UIWindowBehavior child { get; private set; }

	private void ClearChild ()
	{
		this.child = null;
	}

	/// <summary>
	/// The child shares this window's prop window and workbench, and takes the category stored on
	/// the button by SetObject.
	/// </summary>
	private void HoveredCategory(UIButtonBehavior button)
	{
		if ( child != null )
			child.Close();
		UIWindowBehavior window = Manager<UIManager>.Instance.AddPopoutWindow(button, false);
		UIWorkbenchAddJobWindowContents contents = window.InstanceContents<UIWorkbenchAddJobWindowContents>();
		contents.SetPropWindow(propWindow);
		contents.SetParent(this);
		contents.workbench = workbench;
		contents.category = (ItemCategory) button.obj;
		child = window;
	}

	private void HoveredRecipe(UIButtonBehavior button, ItemRecipe recipe)
	{
		if ( child != null )
			child.Close();
		UIWindowBehavior window = Manager<UIManager>.Instance.AddPopoutWindow(button, false);
		UIItemRecipeWindowContents.InstanceTooltip(window, recipe, null);
		child = window;
	}

	/// <summary>
	/// Popups are closed before the details window opens, so the new details window is not closed
	/// with them.
	/// </summary>
	private void ClickedRecipe (ItemRecipe recipe)
	{
		CraftItemCommand job = this.workbench.QueueRecipe(recipe);
		Manager<UIManager>.Instance.ClosePopups();
		if ( propWindow != null )
		{
			propWindow.Refresh();
			propWindow.JobDetails(job);
		}
	}

	/// <summary>
	/// Closing cascades down through the child and clears this window's entry in its parent.
	/// </summary>
	private void Closed ()
	{
		if ( child != null )
			child.Close();
		if ( this.parent != null && parent.child == this )
			parent.ClearChild();
	}

	protected override void Start ()
	{
		base.Start();

		window.onClose += Closed;

		List<ItemRecipe> recipes = new List<ItemRecipe>();
		// A null category, which is never set when the prop window opens this menu, makes the
		// top-level categories those with a null parent.
		foreach ( ItemCategory category in Manager<ItemManager>.Instance.categories )
			if ( category.parent == this.category )
			{
				object collapsed;
				if (CollapseCategoryCheck (category, out collapsed))
				{
					if ( collapsed is ItemCategory )
						CollapseCategory(category, collapsed as ItemCategory, ref recipes);
					else if ( collapsed != null )
						recipes.Add(collapsed as ItemRecipe);
					else
					{
						UIButtonBehavior button = Manager<UIManager>.Instance.AddButton(window, category.name + " >", null).SetWidth(125) as UIButtonBehavior;
						button.AddLeftClickHandler(() => { HoveredCategory(button); });
						button.SetTooltipProvider(window => { HoveredCategory(button); });
						button.SetObject(category);
					}
				}
			}
		foreach ( ItemRecipe recipe in Manager<ItemManager>.Instance.recipes )
			if ( recipe.type != null && recipe.type.category == this.category && recipe.craftAt.Contains(this.workbench.workbenchType) )
			{
				bool visible = false;

				// The "Locked Recipes" visibility option shows every recipe. Otherwise only
				// recipes with no research entry, or research available to the player kingdom, are
				// listed.
				if ( Manager<PropManager>.Instance.IsVisible("Locked Recipes") )
					visible = true;
				else if ( recipe.researchEntry == null || recipe.researchEntry.AvailableFor(Manager<KingdomManager>.Instance.playerKingdom) )
					visible = true;

				if ( visible )
					recipes.Add(recipe);
			}

		// Orders by research cost first and name second. For example, costs 10 and 20 give -2 from
		// the cost term, which a name comparison of -1, 0 or 1 cannot outweigh.
		recipes.Sort((ItemRecipe a, ItemRecipe b) => { return RecipeComplexity(a).CompareTo(RecipeComplexity(b)) * 2 + a.type.name.CompareTo(b.type.name); });

		foreach ( ItemRecipe recipe in recipes )
		{
			UIButtonBehavior button = Manager<UIManager>.Instance.AddButton(window, recipe.ToString(), () => { ClickedRecipe(recipe); }).SetWidth(125) as UIButtonBehavior;
			// Locked recipes still appear but cannot be clicked.
			button.SetUsable(recipe.researchEntry == null || recipe.researchEntry.AvailableFor(Manager<KingdomManager>.Instance.playerKingdom));
			button.SetTooltipProvider(window => { HoveredRecipe(button, recipe); });
		}
	}

	/// <summary>
	/// Follows a category that collapsed to a single subcategory. It adds the recipe if that is
	/// what remains; otherwise it adds a button named after, and opening, the outer entry category.
	/// </summary>
	private void CollapseCategory (ItemCategory entryCategory, ItemCategory collapsed, ref List<ItemRecipe> recipes)
	{
		object fCollapsed;
		if ( CollapseCategoryCheck(collapsed, out fCollapsed) )
		{
			if ( fCollapsed is ItemCategory )
				CollapseCategory(entryCategory, fCollapsed as ItemCategory, ref recipes);
			else if ( fCollapsed is ItemRecipe )
				recipes.Add(fCollapsed as ItemRecipe);
			else
			{
				UIButtonBehavior button = Manager<UIManager>.Instance.AddButton(this.window, entryCategory.name + " >", null).SetWidth(125) as UIButtonBehavior;
				button.AddLeftClickHandler(() => { HoveredCategory(button); });
				button.SetTooltipProvider(window => { HoveredCategory(button); });
				button.SetObject(entryCategory);
			}
		}
	}

	/// <summary>
	/// Counts visible recipes at this workbench in the category and its subtree, skipping generated
	/// item types. It returns false when there are none. It returns true with collapsed set to the
	/// single recipe or single subcategory found, or true with null as soon as a second item
	/// appears, meaning "show as a category button". A child that itself returns true with null
	/// counts as one item, and the child category is stored.
	/// </summary>
	private bool CollapseCategoryCheck (ItemCategory entryCategory, out object collapsed)
	{
		collapsed = null;
		foreach ( IItemType type in entryCategory.types )
		{
			if ( type is GeneratedItemType )
				continue;
			foreach ( ItemRecipe recipe in type.definition.recipes )
			{
				if ( !recipe.craftAt.Contains(this.workbench.workbenchType) )
					continue;
				bool visible = false;
				if ( Manager<PropManager>.Instance.IsVisible("Locked Recipes") )
					visible = true;
				else if ( recipe.researchEntry == null || recipe.researchEntry.AvailableFor(Manager<KingdomManager>.Instance.playerKingdom) )
					visible = true;
				if ( visible )
					if ( collapsed == null )
						collapsed = recipe;
					else
					{
						collapsed = null;
						return true;
					}
			}
		}

		foreach ( ItemCategory cat in entryCategory.children )
		{
			object sub;
			if ( CollapseCategoryCheck(cat, out sub) )
			{
				if ( sub != null )
					if ( collapsed == null )
						collapsed = sub;
					else
					{
						collapsed = null;
						return true;
					}
				else if ( collapsed == null )
					collapsed = cat;
				else
				{
					collapsed = null;
					return true;
				}
			}
		}
		return collapsed != null;
	}

	/// <summary>
	/// Uses the research cost of the recipe's research entry and counts recipes without one as 0.
	/// </summary>
	static internal float RecipeComplexity (ItemRecipe recipe)
	{
		float complexity = 0;
		if ( recipe.researchEntry != null )
			complexity += recipe.researchEntry.research;
		return complexity;
	}
}
