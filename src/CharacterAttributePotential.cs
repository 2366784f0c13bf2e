/// <summary>
/// Seven values: six potential grades from VeryLow (0) to High (5), then Count (6).
/// </summary>
public enum CharacterAttributePotential
{
	VeryLow,
	Low,
	BelowAverage,
	Average,
	AboveAverage,
	High,
	Count
}
