/*
 * Presents the screen's full screen mode as display strings. The value is read live from Screen
 * rather than stored, and choosing a mode switches the display.
 */
using UnityEngine;

public class FullscreenChoiceSettingDefinition : ChoiceSettingDefinition {
	/// <summary>
	/// Any string other than the two named ones, including "Windowed", maps to Windowed.
	/// </summary>
	static FullScreenMode FromString(string value) {
		var v = FullScreenMode.Windowed;
		switch(value) {
			case "Full Screen": v = FullScreenMode.ExclusiveFullScreen; break;
			case "Borderless Window": v = FullScreenMode.FullScreenWindow; break;
		}
		return v;
	}
	
	/// <summary>
	/// Modes not named here, such as MaximizedWindow, show as "Windowed".
	/// </summary>
	static string FromMode(FullScreenMode mode) {
		switch(mode) {
			case FullScreenMode.ExclusiveFullScreen: return "Full Screen";
			case FullScreenMode.FullScreenWindow: return "Borderless Window";
			default: return "Windowed";
		}
	}
	
	public FullscreenChoiceSettingDefinition(OctDatGlobalInitializer initializer) : base(initializer) {
	}
	
	public override object DefaultValue() {
		return FromMode(Screen.fullScreenMode);
	}
	
	public override object GetValue() {
		return FromMode(Screen.fullScreenMode);
	}
	
	public override void SetValue(object value) {
		if(value as string is { } val) {
			var mode = FromString(val);
			// An unchanged mode skips SetResolution. The window refreshes a frame later because
			// Unity applies resolution changes at the end of the frame.
			if(mode != Screen.fullScreenMode) {
				Screen.SetResolution(Screen.width, Screen.height, mode, Screen.currentResolution.refreshRate);
				if(Manager<SettingsManager>.Instance.settingsContents is { } settings) settings.RefreshAfter(SettingsManager.FrameAfterNext());
			}
		}
	}
}
