/*
 * Switches the post-process layer between temporal anti-aliasing and none, following the toggle,
 * whenever the setting is applied.
 */
using UnityEngine.Rendering.PostProcessing;

public class AntiAliasingToggleSettingDefinition : ToggleSettingDefinition {
	public AntiAliasingToggleSettingDefinition(OctDatGlobalInitializer initializer) : base(initializer) {
	}
	
	public override void Apply() {
		base.Apply();
		// Skipped when no post layer is assigned.
		if(ManagerBehavior.Instance.postLayer is { } postLayer) postLayer.antialiasingMode = (bool) GetValue() ? PostProcessLayer.Antialiasing.TemporalAntialiasing : PostProcessLayer.Antialiasing.None;
	}
}
