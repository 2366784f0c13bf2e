/// <summary>
/// Answers whether the implementer is a product of the given CharacterType's corpse.
/// </summary>
public interface ICorpseProduct
{
	bool IsProductOf(CharacterType characterType);
}
