/*
 * Stores one rebindable Key, optionally held together with a chord key. Assigning a key clears
 * clashing bindings, and the button text is built from the stored key.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

public class KeyBindingSettingDefinition : SettingDefinition {
	public InputKeySignal signal;
	public Key chord;
	public KeyBindingControlGroup group;
	public Key defaultValue;
	public bool ignoreChords;
	public string prefix, suffix;
	public List<KeyBindingSettingDefinition> children;
	public bool bindable = true;
	
	public KeyBindingSettingDefinition(OctDatGlobalInitializer initializer) : base(initializer) {
	}

	public override object DefaultValue() {
		return defaultValue;
	}
	
	public void SetKeyValue(Key newKey) {
		// Any other binding with the same key, the same chord and a conflicting group is set to
		// None. That nested call skips this scan because its new key is None.
		if(newKey != Key.None && group is not null) foreach(var setting in Manager<SettingsManager>.Instance.globalSettingDefinitions) if(setting.Value is KeyBindingSettingDefinition keyBindingSettingDefinition && keyBindingSettingDefinition != this && keyBindingSettingDefinition.group is not null) if(keyBindingSettingDefinition.GetValue() is Key key && key == newKey && keyBindingSettingDefinition.chord == chord && keyBindingSettingDefinition.group.ConflictsWith(group)) keyBindingSettingDefinition.SetKeyValue(Key.None);
		SetValue(newKey);
		// Children get the same key through SetValue directly, so no conflict scan runs for them.
		if(children is not null) foreach(var child in children)child.SetValue(newKey);
		Manager<TipsManager>.Instance.ResetTip();
	}
	
	public Key GetKeyValue() {
		// Settings not relevant in this build read as unbound.
		if(IsRelevant() && GetValue() is Key k) return k;
		return Key.None;
	}
	
	/// <summary>
	/// With prefix "P", a chord, the Hold signal and brackets, the result is "P HOLD [chord] + HOLD
	/// [key]". Without details, only the key name is returned, and an unbound key gives null
	/// instead of "UNBOUND".
	/// </summary>
	public string GetKeyName(bool includeBrackets = true, bool includeDetails = true) {
		string v = null;
		Key k = GetKeyValue();
		if(k == Key.None) {
			if(includeDetails)return "UNBOUND";
			return null;
		}

		if(includeDetails && prefix != null)v = prefix + " ";
		if(includeDetails && chord != Key.None) {
			if(includeBrackets) v += "HOLD [" + InputManager.KeyName(chord) + "] + "; else v += "HOLD [" + InputManager.KeyName(chord) + "] + ";
		}
		if(includeDetails) {
			if(signal == InputKeySignal.Hold || signal == InputKeySignal.HoldDelay) v += "HOLD ";
		}
		if(includeBrackets) v += "[" + InputManager.KeyName(k) + "]"; else v += InputManager.KeyName(k);
		if(includeDetails && suffix != null) v += " " + suffix;
		return v;
	}
	
	public void ChooseKey() {
		Manager<InputManager>.Instance.Rebind(this);
	}
	
	public override void CreateUI(UILayoutBehavior parent) {
		var uiText = Manager<UIManager>.Instance.AddButton(parent, GetKeyName(), ChooseKey).SetUsable(bindable);
		uiText.SetOverrideFontColor(this.GetKeyValue() != Key.None ? (Color?) null : ManagerBehavior.Instance.badUIColor).SetOverflowMode(TMPro.TextOverflowModes.Overflow).SetWidth(175);
	}
}
