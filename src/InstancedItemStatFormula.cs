/// <summary>
/// Three stat formulas in order: None (0), QualityHalfDurability (1), QualityQualityHalfDurability
/// (2).
/// </summary>
public enum InstancedItemStatFormula
{
	None,
	QualityHalfDurability,
	QualityQualityHalfDurability
}
