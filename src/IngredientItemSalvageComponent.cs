/*
 * Salvage component that turns a generated item back into one of its ingredient types, chosen by
 * the configured ingredient index.
 */
using UnityEngine;
using UnityEngine.AI;
using Shapes;

public class IngredientItemSalvageComponent : ItemSalvageComponent
{
	public IngredientItemSalvageComponent(OctDatGlobalInitializer initializer) : base(initializer)
	{
	}
    
	public int ingredient;
	
	/// <summary>
	/// Returns null when the item's type is not a generated instanced type or has no ingredient at
	/// that index.
	/// </summary>
	public override IItemType ResolveType(Item item) {
		if (item.type as GeneratedInstancedItemType is GeneratedInstancedItemType generated && generated.ingredients.Count > ingredient) {
			return generated.ingredients[ingredient];
		}
		return null;
	}
}
