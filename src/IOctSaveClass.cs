/// <summary>
/// Save-class contract with one parameterless Loaded callback returning nothing to callers.
/// </summary>
public interface IOctSaveClass
{
	void Loaded();
}
