/// <summary>
/// Holds one exchange: a speaking Pawn, a listening Pawn, the Information passed and the line text.
/// </summary>
public struct ConversationSpokenWords
{
	public Pawn speaker;

	public Pawn listener;

	public Information information;

	public string lines;
}
