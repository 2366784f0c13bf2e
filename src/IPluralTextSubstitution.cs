/// <summary>
/// Single-method contract returning the plural string form used in text substitution.
/// </summary>
public interface IPluralTextSubstitution
{
	string ToPluralString();
}
