/*
 * Exposes the window size as "width x height" text read live from Screen. Choosing a size resizes
 * the display and keeps the mode and refresh rate.
 */
using UnityEngine;

public class ResolutionChoiceSettingDefinition : ChoiceSettingDefinition {
	public ResolutionChoiceSettingDefinition(OctDatGlobalInitializer initializer) : base(initializer) {
	}
	
	public static string FromResolution(Resolution resolution) {
		return resolution.width + " x " + resolution.height;
	}
	
	public override void Choose() {
		choices.Clear();
		// Screen.resolutions lists a size once per refresh rate, so duplicates are skipped.
		foreach(var resolution in Screen.resolutions) {
			string res = FromResolution(resolution);
			if(!choices.Contains(res))choices.Add(res);
		}
		base.Choose();
	}
	
	public override object DefaultValue() {
		return Screen.width + " x " + Screen.height;
	}
	
	public override void SetValue(object value) {
		if(value as string is { } val) {
			// For "1920 x 1080", the text before the first space gives 1920 and the text after the
			// last space gives 1080.
			int width = int.Parse(val.Substring(0, val.IndexOf(' ')), System.Globalization.NumberStyles.Integer, System.Globalization.NumberFormatInfo.InvariantInfo);
			int height = int.Parse(val.Substring(val.LastIndexOf(' ') + 1), System.Globalization.NumberStyles.Integer, System.Globalization.NumberFormatInfo.InvariantInfo);
			// Unchanged sizes skip SetResolution.
			if(width != Screen.width || height != Screen.height) {
				Screen.SetResolution(width, height, Screen.fullScreenMode, Screen.currentResolution.refreshRate);
				if(Manager<SettingsManager>.Instance.settingsContents is { } settings) settings.RefreshAfter(SettingsManager.FrameAfterNext());
			}
		}
	}
	
	public override object GetValue() {
		return Screen.width + " x " + Screen.height;
	}
}
