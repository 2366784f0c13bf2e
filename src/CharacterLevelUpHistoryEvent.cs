/*
 * Logs a character reaching a new level together with the max-health gain that came with it, both
 * numbers drawn in white after the timestamp and character link.
 */
using UnityEngine;

public class CharacterLevelUpHistoryEvent : HistoryEntry
{
	private Character character;
	private int newLevel;
	private int healthBump;

	public CharacterLevelUpHistoryEvent (OctSaveInitializer initializer) : base (initializer)
	{
	}

	public CharacterLevelUpHistoryEvent(Character character, int newLevel, int healthBump)
	{
		this.character = character;
		this.newLevel = newLevel;
		this.healthBump = healthBump;

		this.actors.Add (this.character);
	}

	public override string ToString ()
	{
		// Example: level 5 with a bump of 8 reads "HH:MM <link> reached Level 5, gaining 8 Max
		// Health".
		return this.DatePrefix() + " " + UIManager.CharacterLink(this.character) + " reached Level " + UIManager.ColorText(this.newLevel.ToString(), Color.white) + ", gaining " + UIManager.ColorText(this.healthBump.ToString(), Color.white) + " Max Health";
	}
}
