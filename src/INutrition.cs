/// <summary>
/// Nutrition contract: drink flag plus float nutrition, mood boost and value getters for callers.
/// </summary>
public interface INutrition
{
	bool IsDrink();

	float NutritionPer();

	float MoodBoost();

	float Value();
}
