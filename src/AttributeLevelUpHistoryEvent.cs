/*
 * Logs a character's attribute rising to a new level as a timestamped line with the character
 * linked and the attribute name and level drawn in white.
 */
using UnityEngine;

public class AttributeLevelUpHistoryEvent : HistoryEntry
{
	private Character character;
	private string attribute;
	private int newLevel;

	public AttributeLevelUpHistoryEvent (OctSaveInitializer initializer) : base (initializer)
	{
	}

	public AttributeLevelUpHistoryEvent(Character character, string attribute, int newLevel)
	{
		this.character = character;
		this.attribute = attribute;
		this.newLevel = newLevel;

		this.actors.Add (this.character);
	}

	public override string ToString ()
	{
		// Example: attribute "Strength" at level 4 reads "HH:MM <link>'s Strength increased to 4".
		return this.DatePrefix() + " " + UIManager.CharacterLink(this.character) + "'s " + UIManager.ColorText(this.attribute, Color.white) + " increased to " + UIManager.ColorText(this.newLevel.ToString(), Color.white);
	}
}
