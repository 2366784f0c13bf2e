/// <summary>
/// Three want states in order: Active (0), Asked (1) and Satisfied (2).
/// </summary>
public enum CharacterWantState
{
	Active,
	Asked,
	Satisfied
}
