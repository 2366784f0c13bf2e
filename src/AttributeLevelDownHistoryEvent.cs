/*
 * Logs a character's attribute falling to a new level as a timestamped line with the character
 * linked and the attribute name and level drawn in white.
 */
using UnityEngine;

public class AttributeLevelDownHistoryEvent : HistoryEntry
{
	private Character character;
	private string attribute;
	private int newLevel;

	public AttributeLevelDownHistoryEvent (OctSaveInitializer initializer) : base (initializer)
	{
	}

	public AttributeLevelDownHistoryEvent(Character character, string attribute, int newLevel)
	{
		this.character = character;
		this.attribute = attribute;
		this.newLevel = newLevel;

		this.actors.Add (this.character);
	}

	public override string ToString ()
	{
		// Example: attribute "Strength" at level 3 reads "HH:MM <link>'s Strength dropped to 3".
		return this.DatePrefix() + " " + UIManager.CharacterLink(this.character) + "'s " + UIManager.ColorText(this.attribute, Color.white) + " dropped to " + UIManager.ColorText(this.newLevel.ToString(), Color.white);
	}
}
