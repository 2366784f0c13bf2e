/// <summary>
/// Single-method contract with a parameterless PostLoad callback returning nothing to callers.
/// </summary>
public interface IOctSavePostLoad
{
	void PostLoad();
}
