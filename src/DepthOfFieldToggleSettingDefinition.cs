/*
 * Turns the depth of field effect on or off in the shared post profile when the setting is
 * applied.
 */
using UnityEngine.Rendering.PostProcessing;

public class DepthOfFieldToggleSettingDefinition : ToggleSettingDefinition {
	public DepthOfFieldToggleSettingDefinition(OctDatGlobalInitializer initializer) : base(initializer) {
	}
	
	public override void Apply() {
		base.Apply();
		// Left untouched during the intro or when no post volume is assigned.
		if(!ManagerBehavior.Instance.isIntro) if(ManagerBehavior.Instance.postVolume is { } postVolume)(postVolume.sharedProfile.GetSetting<DepthOfField>() as PostProcessEffectSettings).active = (bool) GetValue();
	}
}
