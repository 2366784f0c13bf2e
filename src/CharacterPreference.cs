/// <summary>
/// A weighted like or dislike that adds itself to its facet's list when built and removes itself on
/// Destroy; subclasses append their subject to the strength word.
/// </summary>
public class CharacterPreference {
	private bool destroyed;

	public CharacterPreferencesFacet preferences {
		get;
		private set;
	}
	public float preference {
		get;
		private set;
	}

	public virtual void Destroy() {
		destroyed = true;
		preferences.RemovePreference(this);
		preferences = null;
	}

	public CharacterPreference(OctSaveInitializer initializer) {}
	public CharacterPreference(CharacterPreferencesFacet preferences, float preference) {
		this.preferences = preferences;
		preferences.AddPreference(this);
		this.preference = preference;
	}

	~CharacterPreference() {
	}

	/// <summary>
	/// For example, 1.5 gives Likes, 0 gives Dislikes, -1 gives Dislikes and -2 gives Hates.
	/// </summary>
	public string PreferenceStrength() {
		if (preference >= 2) return "Loves ";
		else if (preference > 0) return "Likes ";
		else if (preference <= -2) return "Hates ";
		else return "Dislikes ";
	}

	public virtual string GetText() => "OVERRIDE ME";
}
