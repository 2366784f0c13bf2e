/// <summary>
/// Marks what a pawn can value: character types, item types and items. It has no members; the
/// valuations downcast to the concrete kind.
/// </summary>
public interface IPawnValuable
{
}
