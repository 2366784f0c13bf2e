using System.Collections.Generic;

/// <summary>
/// A filter that determines which items are allowed to be used as ingredients
/// </summary>
public class IngredientFilter : IItemFilter {
	public ItemIncludedDelegate included { get; private set; }

	public void SetIncluded(ItemIncludedDelegate included) {
		this.included = included;
	}

	public string name { get; private set; }

	/// <summary>
	/// The set of IItemTypes that are currently allowed
	/// </summary>
	public List<IItemType> allowed { get; private set; } = new List<IItemType>();

	public IngredientFilter() { }
	public IngredientFilter(OctSaveInitializer initializer) { }

	/// <summary>
	/// The optional delegate narrows the list: a type must pass it and also be in the allowed list.
	/// </summary>
	public bool Includes(IItemType type) {
		if (included != null && !included(type)) return false;
		return allowed.Contains(type);
	}
	
	// Adds all concrete item types accepted by the delegate to the allow set
	public void AllowAll(ItemIncludedDelegate included = null) {
		// Only concrete types are added; calling this twice adds duplicates, since allowed is a
		// list.
		foreach (IItemType type in Manager<ItemManager>.Instance.types) {
			if (!type.IsConcrete()) continue;
			if (included == null) {
				allowed.Add(type);
			} else if (included(type)) {
				allowed.Add(type);
			}
		}
		Updated(included);
	}

	/// <summary>
	/// Updates the name of the filter
	/// </summary>
	/// <param name="included">A delegate that filters item types from the current world/game state</param>
	public void Updated(ItemIncludedDelegate included = null) {
		// Builds a comma-separated name of allowed types, "Any" when no type accepted by the
		// delegate is left out, or "None" when nothing is allowed.
		bool allMatch = true;
		name = null;
		foreach (IItemType type in Manager<ItemManager>.Instance.types) {
			if (!type.IsConcrete()) continue;
			if (allowed.Contains(type)) {
				if (this.name != null) this.name += ", ";
				this.name += type.GetName();
			} else if (included == null || included(type)) {
				// Without a delegate every concrete type counts, so any excluded one rules out "Any".
				allMatch = false;
			}
		}
		if (allMatch) {
			this.name = "Any";
		} else if (this.name == null) {
			this.name = "None";
		}
	}

	public void Visit(System.Action<IItemType> visitor) {
		foreach (IItemType type in allowed) visitor(type);
	}

	public string GetName() {
		return name;
	}
}
