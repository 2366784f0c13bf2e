/// <summary>
/// Applying the days-per-year slider tells the time manager that time has been rescaled.
/// </summary>
public class DaysPerYearSliderSettingDefinition : SliderSettingDefinition {
	public DaysPerYearSliderSettingDefinition(OctDatGlobalInitializer initializer) : base(initializer) {
	}
	
	public override void Apply() {
		base.Apply();
		Manager<TimeManager>.Instance.TimeRescaled();
	}
}
