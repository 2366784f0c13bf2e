/// <summary>
/// Applying the toggle tells the character manager that live portrait visibility changed.
/// </summary>
public class LivePortraitsToggleSettingDefinition : ToggleSettingDefinition {
	public LivePortraitsToggleSettingDefinition(OctDatGlobalInitializer initializer) : base(initializer) {
	}

	public override void Apply() {
		base.Apply();
		Manager<CharacterManager>.Instance.LivePortraitsVisibilityChanged();
	}
}
