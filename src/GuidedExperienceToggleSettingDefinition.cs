/// <summary>
/// Changing the guided experience toggle notifies the tutorial manager after the value is stored
/// and applied.
/// </summary>
public class GuidedExperienceToggleSettingDefinition : ToggleSettingDefinition {
	public GuidedExperienceToggleSettingDefinition(OctDatGlobalInitializer initializer) : base(initializer) {
	}
	
	public override void PostInit() {
		base.PostInit();
	}
	
	public override void SetValue(object value) {
		base.SetValue(value);
		Manager<TutorialManager>.Instance.TutorialEnabledChanged();
	}
}
