using UnityEngine;

public class MealStackedItem : StackedItem
{
    public MealGeneratedItemType generatedType { get { return type as MealGeneratedItemType; } }

    public MealStackedItemType mealType { get { return type as MealStackedItemType; } }

    public MealStackedItem(IItemType type) : base(type) { }
    public MealStackedItem(OctSaveInitializer initializer) : base(initializer) { }

    /// <summary>
    /// Wraps the name in a rich-text colour tag from the rarity; assumes the type is a meal type
    /// with a rarity set.
    /// </summary>
    public override string GetRarityColoredName()
    {
        return "<color=#" + ColorUtility.ToHtmlStringRGB(mealType.rarity.fontColor) + ">" + GetName() + "</color>";
    }
}
