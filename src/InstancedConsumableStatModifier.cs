/// <summary>
/// Pairs a character stat name and delta with an item stat name and delta.
/// </summary>
public struct InstancedConsumableStatModifier
{
	public string characterStatName;

	public float characterStatDelta;

	public string itemStatName;

	public float itemStatDelta;
}
