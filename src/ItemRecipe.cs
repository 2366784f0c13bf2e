/*
 * Crafting data: a recipe for an ItemType lists its ingredients, the props it can be crafted at
 * and its crafting tuning values, and registers with ItemManager unless built for defaults. Each
 * ingredient is an item filter, and an ItemRecipeIngredient adds a count to it.
 */
using System.Collections.Generic;
using UnityEngine;

public abstract class RecipeIngredient
{
    public IItemFilter filter;
}

public class ItemRecipeIngredient : RecipeIngredient
{
    public int count;
}

public class ItemRecipe : OctDatGlobal, IResearchTooltipProvider
{
    public List<PropType> craftAt = new List<PropType>();
    public ItemType type;
    public int yield = 1;
    public int batch = 1;
    public string name;
    public string craftingLoop;
    public float qualityDifficulty = 1.0f;
    public float skillCurve = 1.0f;
    public float durabilityDifficulty = 0.75f;
    public float progressMultiplier = 1.0f;
    public List<RecipeIngredient> ingredients = new List<RecipeIngredient>();
    public System.Type commandType;
    public bool canFilterIngredients;
    public string queuedTipAction;
    public ResearchEntry researchEntry;

    public ItemRecipe(OctDatGlobalInitializer initializer) : base(initializer)
    {
        if (!initializer.forDefaults)
        {
            Manager<ItemManager>.Instance.AddRecipe(this);
        }
    }

    public void PopulateResearchTooltip(UIWindowBehavior window, Pawn researcher)
    {
        // A null researcher passes a null character.
        UIItemRecipeWindowContents.InstanceTooltip(window, this, researcher?.character);
    }

    public override string ToString()
    {
        // Falls back to the produced type's name when no recipe name is set.
        return name == null ? type.name : name;
    }
}
