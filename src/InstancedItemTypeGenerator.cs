/// <summary>
/// Non-concrete item type that stands for a family of generated types. Resolving it with no
/// ingredients given draws one ingredient type for a random recipe. It then reuses the generated
/// type with the same definition and ingredient set, or builds a new one. NewItem resolves first
/// when asked for the generator itself, so those items get a generated type.
/// </summary>
public class InstancedItemTypeGenerator : InstancedItemType
{
	public string generatedSuffix;
    public InstancedItemTypeGenerator(OctDatGlobalInitializer initializer) : base(initializer)
    {
    }

    public override bool IsConcrete() {
        return false;
    }

    /// <summary>
    /// Without given ingredients, at most one is chosen; the list stays empty when there are no
    /// recipes or nothing passes the chosen recipe's filters.
    /// </summary>
    public override IItemType ResolveType(System.Collections.Generic.List<IItemType> fromIngredients = null, TypeResolutionScorer scorer = null) {
        if (fromIngredients == null)
        {
            fromIngredients = new System.Collections.Generic.List<IItemType>();

            if (recipes.Count > 0)
            {
                int recipeIndex = UnityEngine.Random.Range(0, recipes.Count);

                ItemRecipe recipe = recipes[recipeIndex];

                IItemType selectedIngredient = null;

                float totalWeight = 0;

                // One-pass weighted pick over every concrete type: the weight is carryChance,
                // times the scorer's result when a scorer is given, and types with no positive
                // weight are skipped. A type that passes several ingredient entries is offered
                // once per entry, so its weight counts that many times.
                foreach (IItemType type in Manager<ItemManager>.Instance.types)
                {
                    if (type.IsConcrete())
                    {
                        foreach (var ingredientEntry in recipe.ingredients)
                        {
                            if (ingredientEntry.filter.Includes(type) && !fromIngredients.Contains(type))
                            {
                                float weight = type.definition.carryChance;

                                if (scorer != null) {
                                    weight *= scorer(type);
                                }

                                if (weight > 0f)
                                {
                                    totalWeight += weight;
                                    if (UnityEngine.Random.value * totalWeight <= weight)
                                    {
                                        selectedIngredient = type;
                                    }
                                }
                            }
                        }
                    }
                }

                if (selectedIngredient != null)
                {
                    fromIngredients.Add(selectedIngredient);
                }
            }

        }

        GeneratedInstancedItemType test = null;

        // A match needs the same definition, the same ingredient count, and every requested
        // ingredient present in the existing type.
        foreach(GeneratedItemType generatedType in generatedTypes)
        {
            if (generatedType as GeneratedInstancedItemType is GeneratedInstancedItemType instanceType && 
                instanceType.definition == this && 
                instanceType.ingredients.Count == fromIngredients.Count)
            {
                //check for same

                bool same = true;

                foreach(IItemType testIngredientType in fromIngredients )
                {
                    if (!instanceType.ingredients.Contains(testIngredientType))
                    {
                        same = false;
                        break;
                    }
                }

                if(same)
                {
                    test = instanceType;
                    break;
                }
            }
        }

		// The name comes from the first ingredient, or is just the suffix when there are no ingredients.
		if (test == null) {
            string generatedName = fromIngredients.Count > 0 ? fromIngredients[0].GetName() + " " + generatedSuffix : generatedSuffix;
            test = new GeneratedInstancedItemType(this, generatedName, fromIngredients);
        }

        return test;
    }

    public override InstancedItem NewItem(IItemType type, InstancedItemInitializer initializer)
    {
        if (type == this)
        {
            // Resolves with random ingredients so the new item gets a concrete generated type
            // instead of the generator.
            return base.NewItem(ResolveType(), initializer);
        }
        else
        {
            return base.NewItem(type, initializer);
        }
    }
}
