/*
 * Meal variant of a food definition, made from one particular ingredient list. The constructor
 * fixes four tint colours, one for each colour slot that MealStackedItemBehavior writes into the
 * meal's renderers. A pawn's opinion of the meal is formed from its opinions of the ingredients.
 */
using System.Collections.Generic;
using UnityEngine;

public class MealGeneratedItemType : GeneratedItemType
{
    public List<IItemType> ingredients { get; private set; }
    public List<Color> ingredientColors { get; private set; } = new List<Color>();

    public MealGeneratedItemType(ItemType actual, string name, List<IItemType> ingredients) : base(actual, name) {
        this.ingredients = ingredients;
        // Always builds four colours, whatever the ingredient count. Slot i uses ingredient i's
        // palette when it has one, picking a random entry and scaling its saturation and value by
        // separate random factors from 0.75 to 1.25. An ingredient with no palette gives
        // Color.clear, and only the first four ingredients tint the meal.
        for (int i = 0; i < 4; ++i)
        {
            if (i < ingredients.Count)
            {
                if (ingredients[i].definition.ingredientColors.Count > 0)
                {
                    Color.RGBToHSV(ingredients[i].definition.ingredientColors[UnityEngine.Random.Range(0, ingredients[i].definition.ingredientColors.Count)], out var h, out var s, out var v);
                    ingredientColors.Add(
                        Color.HSVToRGB(h, s * OctoberMath.DistributedRandom(0.75f, 1.25f, 2), v * OctoberMath.DistributedRandom(0.75f, 1.25f, 2))
                    );
                }
                else
                {
                    ingredientColors.Add(Color.clear);
                }
            }
            else
            {
                // A spare slot picks a random index from 0 to 3. With two ingredients, each spare
                // slot has a 2 in 4 chance of repeating one ingredient's tint and is otherwise
                // clear.
                var ingredient = UnityEngine.Random.Range(0, 4);
                if (ingredient < ingredients.Count)
                {
                    if (ingredients[ingredient].definition.ingredientColors.Count > 0)
                    {
                        Color.RGBToHSV(ingredients[ingredient].definition.ingredientColors[UnityEngine.Random.Range(0, ingredients[ingredient].definition.ingredientColors.Count)], out var h, out var s, out var v);
                        ingredientColors.Add(
                            Color.HSVToRGB(h, s * OctoberMath.DistributedRandom(0.75f, 1.25f, 2), v * OctoberMath.DistributedRandom(0.75f, 1.25f, 2))
                        );
                    }
                    else
                    {
                        ingredientColors.Add(Color.clear);
                    }
                }
                else
                {
                    ingredientColors.Add(Color.clear);
                }
            }
        }
        if (definition is StackedFoodItemType foodType)
        {
            foodType.SetDefaultPermissions(this);
        }
    }

    public MealGeneratedItemType(OctSaveInitializer initializer) : base(initializer) { }

    public override bool IsSubject()
    {
        return true;
    }

    public override Opinion FormOpinion(Pawn pawn)
    {
        // Averages the pawn's opinion values of the ingredients, then adds jitter between −0.5 and
        // 0.5; values of 0.4 and −0.2 give 0.1 before jitter. The result is applied as a change to
        // the pawn's opinion of this meal, and that opinion is returned.
        var val = 0.0f;
        foreach (var ingredient in ingredients)
        {
            val += pawn.GetOpinionValue(ingredient);
        }
        val /= ingredients.Count;
        val += OctoberMath.DistributedRandom(-0.5f, 0.5f, 2);
        pawn.DeltaOpinionOfSubject(this, val, FeelingReason.None);
        return pawn.GetOpinion(this);
    }

    public override void VisitRelatedTypes(System.Action<IItemType> visitor)
    {
        base.VisitRelatedTypes(visitor);
        foreach (var ingredient in ingredients)
        {
            visitor(ingredient);
        }
    }

    /// <summary>
    /// Visits the definition's related types as well as the ingredients, the same sequence as
    /// VisitRelatedTypes.
    /// </summary>
    public override void VisitIngredients(System.Action<IItemType> visitor)
    {
        base.VisitRelatedTypes(visitor);
        foreach (var ingredient in ingredients)
        {
            visitor(ingredient);
        }
    }
}
