/// <summary>
/// An ingredient rule measured by nutrition, and a recipe whose ingredientCount sets how many
/// ingredients a randomly generated meal draws.
/// </summary>
public class NutritionRecipeIngredient : RecipeIngredient
{
    public int sources;
    public float nutrition = 0.0f;
}

public class MealRecipe : ItemRecipe
{
    public int ingredientCount { get; private set; }

    public MealRecipe(OctDatGlobalInitializer initializer) : base(initializer) { }
}
