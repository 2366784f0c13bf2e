/// <summary>
/// Marks a type that saves never write: fields of it, and containers of it, are left out.
/// </summary>
public interface IOctSaveIgnore
{
}
