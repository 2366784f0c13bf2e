/*
 * Abstract meal definition that never becomes an item itself. ResolveType turns an ingredient list
 * into a MealGeneratedItemType, drawing the ingredients at random from one of its recipes when
 * none are given. It reuses an existing meal type with the same ingredients, or creates one named
 * by nameGrammar. NewItem on the base type goes through ResolveType.
 */
using System.Collections.Generic;
using UnityEngine;

public class MealStackedItemType : StackedFoodItemType
{
    public GrammarNode nameGrammar;
    public ItemRarity rarity;

    public MealStackedItemType(OctDatGlobalInitializer initializer) : base(initializer) { }

    public override IItemType ResolveType(List<IItemType> fromIngredients = null, TypeResolutionScorer scorer = null)
    {
        // Without given ingredients, one recipe is chosen at random and its ingredientCount slots
        // are filled. With no recipes the list stays empty.
        if (fromIngredients == null)
        {
            fromIngredients = new List<IItemType>();
            if (recipes.Count > 0)
            {
                var recipeIndex = Random.Range(0, recipes.Count);
                var recipe = recipes[recipeIndex] as MealRecipe;
                for (int i = 0; i < recipe.ingredientCount; ++i)
                {
                    IItemType selected = null;
                    var totalCarry = 0.0f;
                    foreach (var type in Manager<ItemManager>.Instance.types)
                    {
                        foreach (var ingredient in recipe.ingredients)
                        {
                            // Candidates are every registered type that an ingredient filter
                            // accepts and that has not yet been chosen; a type accepted by two
                            // filters is weighed twice.
                            if (ingredient.filter.Includes(type) && !fromIngredients.Contains(type))
                            {
                                var carry = type.definition.carryChance;
                                if (scorer != null)
                                {
                                    carry *= scorer(type);
                                }
                                if (carry > 0)
                                {
                                    totalCarry += carry;
                                    // Weighted single pass: each candidate replaces the current
                                    // pick with chance carry/totalCarry, so each is picked in
                                    // proportion to its weight. With weights 1 and 3, the first is
                                    // picked and then replaced three times in four, giving 1/4 and
                                    // 3/4. The weight is carryChance times the scorer, and a
                                    // weight of zero or less is never picked.
                                    if (UnityEngine.Random.value * totalCarry <= carry)
                                    {
                                        selected = type;
                                    }
                                }
                            }
                        }
                    }
                    // A slot with no candidates is skipped, so the list can be shorter than
                    // ingredientCount.
                    if (selected != null)
                    {
                        fromIngredients.Add(selected);
                    }
                }
            }
        }
        MealGeneratedItemType newType = null;
        foreach (var generated in generatedTypes)
        {
            // Existing meal types match by count and membership, not by order, so [Fish, Rice]
            // reuses a meal made from [Rice, Fish].
            if (generated is MealGeneratedItemType mealGen && mealGen.ingredients.Count == fromIngredients.Count)
            {
                var match = true;
                foreach (var ingredient in fromIngredients)
                {
                    if (!mealGen.ingredients.Contains(ingredient))
                    {
                        match = false;
                        break;
                    }
                }
                if (match)
                {
                    newType = mealGen;
                    break;
                }
            }
        }
        if (newType == null)
        {
            var context = OctScriptContext.AllocateContext();
            // Up to four ingredients are offered to the grammar and the rest are set to null. The
            // context is freed once Resolve returns.
            context.SetValue("grammar.ingredients.0", fromIngredients[0]);
            context.SetValue("grammar.ingredients.1", fromIngredients.Count > 1 ? fromIngredients[1] : null);
            context.SetValue("grammar.ingredients.2", fromIngredients.Count > 2 ? fromIngredients[2] : null);
            context.SetValue("grammar.ingredients.3", fromIngredients.Count > 3 ? fromIngredients[3] : null);
            var mealName = Manager<GrammarManager>.Instance.Resolve(nameGrammar, context);
            context.Free();
            newType = new MealGeneratedItemType(this, mealName, fromIngredients);
        }
        return newType;
    }

    public override bool IsConcrete()
    {
        return false;
    }

    public override Item NewItem(IItemType type)
    {
        // Asking for the base type resolves a random meal first, so the item is built for a
        // resolved meal type instead of this one.
        if (type == this)
        {
            return base.NewItem(ResolveType());
        }
        return base.NewItem(type);
    }
}
