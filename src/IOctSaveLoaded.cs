/// <summary>
/// Separate contract also declaring a parameterless Loaded callback; its signature matches
/// IOctSaveClass.
/// </summary>
public interface IOctSaveLoaded
{
	void Loaded();
}
