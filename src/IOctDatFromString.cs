/// <summary>
/// Single-method contract for filling the implementer's state from a string value.
/// </summary>
public interface IOctDatFromString
{
	void FromString(string value);
}
