/// <summary>
/// Resetting the controls category also resets the current tip once stored values are cleared.
/// </summary>
public class ControlsSettingsCategory : SettingsCategory {
	public ControlsSettingsCategory(OctDatGlobalInitializer initializer) : base(initializer) {
	}
	
	public override void Reset() {
		base.Reset();
		Manager<TipsManager>.Instance.ResetTip();
	}
}
