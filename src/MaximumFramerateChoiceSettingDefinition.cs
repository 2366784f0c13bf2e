/*
 * Caps the frame rate at the chosen number, or removes the cap for "Unlimited".
 */
using UnityEngine;

public class MaximumFramerateChoiceSettingDefinition : ChoiceSettingDefinition {
	public MaximumFramerateChoiceSettingDefinition(OctDatGlobalInitializer initializer) : base(initializer) {
	}
	
	public override void SetValue(object value) {
		base.SetValue(value);
		// Picking any numeric cap also turns the global VSync setting off.
		if((string) GetValue() != "Unlimited")Manager<SettingsManager>.Instance.SetGlobalBoolValue("Oct.Settings.Global.Graphics.VSync", false);
	}
	
	public override void Apply() {
		base.Apply();
		if((string) GetValue() == "Unlimited") {
			Application.targetFrameRate = -1;
			return;
		}
		// A choice that is not an integer leaves targetFrameRate unchanged.
		if(int.TryParse((string) GetValue(), System.Globalization.NumberStyles.Integer, System.Globalization.NumberFormatInfo.InvariantInfo, out int framerate)) Application.targetFrameRate = framerate;
	}
}
