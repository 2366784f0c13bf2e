/// <summary>
/// Logs a character's level falling and always attributes the drop to aging, e.g. level 4 gives
/// "HH:MM &lt;link&gt; dropped to Level 4 from aging".
/// </summary>
public class CharacterLevelDownHistoryEvent : HistoryEntry
{
	private Character character;
	private int newLevel;

	public CharacterLevelDownHistoryEvent (OctSaveInitializer initializer) : base (initializer)
	{
	}

	public CharacterLevelDownHistoryEvent(Character character, int newLevel)
	{
		this.character = character;
		this.newLevel = newLevel;

		this.actors.Add (this.character);
	}

	public override string ToString ()
	{
		return this.DatePrefix() + " " + UIManager.CharacterLink(this.character) + " dropped to Level " + this.newLevel + " from aging";
	}
}
