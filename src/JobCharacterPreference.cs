/// <summary>
/// Job preference whose text is the strength word, which already ends in a space, followed by the
/// stored job string.
/// </summary>
public class JobCharacterPreference : CharacterPreference {
	public string job {
		get;
		private set;
	}

	public JobCharacterPreference(OctSaveInitializer initializer) : base(initializer) {}
	public JobCharacterPreference(CharacterPreferencesFacet preferences, string job, float preference) : base(preferences, preference) {
		this.job = job;
	}

	public override string GetText() => PreferenceStrength() + job;
}
