/// <summary>
/// Logs a character leaving by recording the character as an actor and keeping the kingdom.
/// ToString renders only a timestamped link followed by "left".
/// </summary>
public class CharacterLeftHistoryEvent : HistoryEntry
{
	private Character character;
	private Kingdom kingdom;

	public CharacterLeftHistoryEvent (OctSaveInitializer initializer) : base (initializer)
	{
	}

	public CharacterLeftHistoryEvent(Character character, Kingdom kingdom)
	{
		this.character = character;
		this.actors.Add (this.character);
		this.kingdom = kingdom;
	}

	public override string ToString ()
	{
		return this.DatePrefix() + " " + UIManager.CharacterLink(this.character) + " left";
	}
}
