/// <summary>
/// Restarts the auto-save timer whenever the frequency slider is applied, so timing starts over
/// after a change.
/// </summary>
public class AutoSaveFrequencySliderSettingDefinition : SliderSettingDefinition {
	public AutoSaveFrequencySliderSettingDefinition(OctDatGlobalInitializer initializer) : base(initializer) {
	}
	
	public override void Apply() {
		base.Apply();
		ManagerBehavior.Instance.ResetAutoSaveTimer();
	}
}
