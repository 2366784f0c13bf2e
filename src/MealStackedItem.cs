using UnityEngine;

public class MealStackedItem : StackedItem
{
    public MealGeneratedItemType generatedType { get { return type as MealGeneratedItemType; } }

    public MealStackedItemType mealType { get { return type as MealStackedItemType; } }

    public MealStackedItem(IItemType type) : base(type) { }
    public MealStackedItem(OctSaveInitializer initializer) : base(initializer) { }

    /// <summary>
    /// Wraps the name in a rich-text colour tag from the meal type's rarity; an item whose type is
    /// not a meal type, such as Travel Meals, keeps its plain name.
    /// </summary>
    public override string GetRarityColoredName()
    {
        var meal = type.definition as MealStackedItemType;
        if (meal == null)
        {
            return base.GetRarityColoredName();
        }
        return "<color=#" + ColorUtility.ToHtmlStringRGB(meal.rarity.fontColor) + ">" + GetName() + "</color>";
    }
}
