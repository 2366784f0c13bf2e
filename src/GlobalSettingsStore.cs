/*
 * Persists global settings in PlayerPrefs under each definition's id, picking the stored type by
 * the definition's subclass. A missing key reads as null, so the definition uses its default.
 */
using System;
using UnityEngine;
using UnityEngine.InputSystem;

public class GlobalSettingsStore : SettingsStore, IOctSaveIgnore {
	/// <summary>
	/// A value of the wrong type for its definition is ignored. Each accepted write is saved to
	/// disk at once.
	/// </summary>
	public override void SetValue(SettingDefinition definition, object value) {
		switch(definition) {
			case ChoiceSettingDefinition choice: {
				if(value is string val) {
					PlayerPrefs.SetString(definition.id, val);
					PlayerPrefs.Save();
				}
				break;
			}
			case KeyBindingSettingDefinition inputBinding: {
				if(value is Key key) {
					// Keys are stored by enum name and parsed back in GetValue.
					PlayerPrefs.SetString(definition.id, key.ToString());
					PlayerPrefs.Save();
				}
				break;
			}
			case ToggleSettingDefinition toggle: {
				if(value is bool b) {
					PlayerPrefs.SetInt(definition.id, b ? 1 : 0);
					PlayerPrefs.Save();
				}
				break;
			}
			case SliderSettingDefinition slider: {
				if(value is float f) {
					PlayerPrefs.SetFloat(definition.id, f);
					PlayerPrefs.Save();
				}
				break;
			}
		}
	}
	
	public override object GetValue(SettingDefinition definition) {
		if(PlayerPrefs.HasKey(definition.id)) switch(definition) {
			case ChoiceSettingDefinition choice: return PlayerPrefs.GetString(definition.id, choice.id);
			// A key name that fails to parse yields null, which falls back to the default binding.
			case KeyBindingSettingDefinition inputBinding: if(Enum.TryParse(PlayerPrefs.GetString(definition.id, inputBinding.id), out Key key)) return key; return null;
			case ToggleSettingDefinition toggle: return PlayerPrefs.GetInt(definition.id) == 1;
			case SliderSettingDefinition slider: return PlayerPrefs.GetFloat(definition.id);
		}
		return null;
	}
	
	public override void RemoveValue(SettingDefinition definition) {
		PlayerPrefs.DeleteKey(definition.id);
	}
}
