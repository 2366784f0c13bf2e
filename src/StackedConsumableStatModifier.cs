/// <summary>
/// A character stat change per unit of a stacked item eaten, by stat name; the delta is a
/// percentage.
/// </summary>
public struct StackedConsumableStatModifier
{
	public string name;

	public float delta;
}
