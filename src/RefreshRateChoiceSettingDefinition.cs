/*
 * Exposes the display refresh rate as a choice read live from the current resolution. It can only
 * be changed in exclusive full screen.
 */
using UnityEngine;

public class RefreshRateChoiceSettingDefinition : ChoiceSettingDefinition {
	public RefreshRateChoiceSettingDefinition(OctDatGlobalInitializer initializer) : base(initializer) {
	}
	
	public override void Choose() {
		choices.Clear();
		foreach(var resolution in Screen.resolutions) {
			// Only rates offered at the current width and height are listed, each once.
			if(resolution.width == Screen.currentResolution.width && resolution.height == Screen.currentResolution.height) if(!choices.Contains(resolution.refreshRate.ToString())) choices.Add(resolution.refreshRate.ToString());
		}
		// Sorting compares strings, so "144" is placed before "60".
		choices.Sort((a, b) => a.CompareTo(b));
		base.Choose();
	}
	
	public override object DefaultValue() {
		return Screen.currentResolution.refreshRate.ToString();
	}
	
	public override void CreateUI(UILayoutBehavior parent) {
		// In other modes the rate is shown as a plain label instead of a clickable choice.
		if(Screen.fullScreenMode == FullScreenMode.ExclusiveFullScreen) {
			base.CreateUI(parent);
			return;
		}
		Manager<UIManager>.Instance.AddLabel(parent, GetValue() as string).SizeWidthToContent();
	}
	
	public override object GetValue() {
		return Screen.currentResolution.refreshRate.ToString();
	}
	
	public override void SetValue(object value) {
		if(value as string is { } val) {
			int freq = int.Parse(val, System.Globalization.NumberStyles.Integer, System.Globalization.NumberFormatInfo.InvariantInfo);
			// Picking the current rate is skipped; otherwise the window refreshes after the switch
			// takes effect.
			if(freq != Screen.currentResolution.refreshRate) {
				Screen.SetResolution(Screen.width, Screen.height, Screen.fullScreenMode, freq);
				if(Manager<SettingsManager>.Instance.settingsContents is { } settings) settings.RefreshAfter(SettingsManager.FrameAfterNext());
			}
		}
	}
}
