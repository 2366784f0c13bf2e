/*
 * Logs a character gaining or losing an ability; the game constructor records the character as an
 * actor, and ToString renders a timestamped line with a character link.
 */
using UnityEngine;

public class AbilityChangeHistoryEvent : HistoryEntry
{
	private Character character;
	private AbilityType ability;
	private bool added;

	public AbilityChangeHistoryEvent (OctSaveInitializer initializer) : base (initializer)
	{
	}

	public AbilityChangeHistoryEvent(Character character, AbilityType ability, bool added)
	{
		this.character = character;
		this.ability = ability;
		this.added = added;

		this.actors.Add (this.character);
	}

	public override string ToString ()
	{
		// The added flag picks "gained the" or "lost the", and the ability name is drawn in white,
		// e.g. "HH:MM <link> gained the Swim Ability".
		return this.DatePrefix() + " " + UIManager.CharacterLink(this.character) + (this.added ? " gained the " : " lost the ") + UIManager.ColorText(this.ability.name, Color.white) + " Ability";
	}
}
