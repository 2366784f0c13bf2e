/// <summary>
/// Single-method contract exposing a display name for whatever a deal is on.
/// </summary>
public interface IDealOn
{
	string GetName();
}
