/*
 * Facet holding a character's preferences, which add and remove themselves through AddPreference
 * and RemovePreference; destroying the facet destroys each one.
 */
using System.Collections.Generic;

public class CharacterPreferencesFacet : Facet {
	public Character character {
		get;
		private set;
	}

	public void AddPreference(CharacterPreference pref) {
		preferences.Add(pref);
	}
	public void RemovePreference(CharacterPreference pref) {
		preferences.Remove(pref);
	}

	public List<CharacterPreference> preferences {
		get;
		private set;
	} = new List<CharacterPreference>();

	public CharacterPreferencesFacet(OctSaveInitializer initializer) : base(initializer) {}
	public CharacterPreferencesFacet(Actor actor)
		: base(actor, null) {
		this.character = (Character)actor;
	}

	public override void Destroyed() {
		// Runs backwards because each Destroy removes its own entry from this list, which would
		// skip elements in a forward loop.
		for (int i = preferences.Count - 1; i >= 0; --i) {
			preferences[i].Destroy();
		}
		base.Destroyed();
	}

	/// <summary>
	/// Returns the first match in insertion order, or null when nothing matches or the list is
	/// empty.
	/// </summary>
	public CharacterPreference FirstPreferenceByPred(CharacterPreferencePred pred) {
		foreach (var pref in preferences) {
			if (pred(pref)) {
				return pref;
			}
		}

		return null;
	}
}
