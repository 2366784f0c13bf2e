/// <summary>
/// Logs a character joining by recording the character as an actor and keeping the kingdom.
/// ToString renders only a timestamped link followed by "joined".
/// </summary>
public class CharacterJoinedHistoryEvent : HistoryEntry
{
	private Character character;
	private Kingdom kingdom;

	public CharacterJoinedHistoryEvent (OctSaveInitializer initializer) : base (initializer)
	{
	}

	public CharacterJoinedHistoryEvent(Character character, Kingdom kingdom)
	{
		this.character = character;
		this.actors.Add (this.character);
		this.kingdom = kingdom;
	}

	public override string ToString ()
	{
		return this.DatePrefix() + " " + UIManager.CharacterLink(this.character) + " joined";
	}
}
