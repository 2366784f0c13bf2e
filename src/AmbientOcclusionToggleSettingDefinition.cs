/*
 * Turns the ambient occlusion effect on or off to match the toggle each time the setting is
 * applied.
 */
using UnityEngine.Rendering.PostProcessing;

public class AmbientOcclusionToggleSettingDefinition : ToggleSettingDefinition {
	public AmbientOcclusionToggleSettingDefinition(OctDatGlobalInitializer initializer) : base(initializer) {
	}
	
	public override void Apply() {
		base.Apply();
		// Edits the shared profile, and does nothing when no post volume is assigned.
		if(ManagerBehavior.Instance.postVolume is { } postVolume)(postVolume.sharedProfile.GetSetting<AmbientOcclusion>() as PostProcessEffectSettings).active = (bool) GetValue();
	}
}
