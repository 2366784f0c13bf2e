/*
 * Groups settings and, in PostInit, registers with the settings manager as global or game.
 * Settings add themselves to its list.
 */
using System.Collections.Generic;

public class SettingsCategory : OctDatGlobal {
	public bool @global = true;
	public string name;
	public int order;
	public List<SettingDefinition> settings = new List<SettingDefinition>();
	public bool canReset;
	
	public SettingsCategory(OctDatGlobalInitializer initializer) : base(initializer) {
	}
	
	public override void PostInit() {
		base.PostInit();
		if(@global) Manager<SettingsManager>.Instance.AddGlobalSettingsCategory(this); else Manager<SettingsManager>.Instance.AddGameSettingsCategory(this);
	}
	
	public void AddSetting(SettingDefinition setting) {
		settings.Add(setting);
	}
	
	/// <summary>
	/// Each stored value is removed so reads fall back to defaults, then applied. The window
	/// refreshes once at the end.
	/// </summary>
	public virtual void Reset() {
		foreach(var setting in settings) {
			setting.SettingsStore().RemoveValue(setting);
			setting.Apply();
		}
		if(Manager<SettingsManager>.Instance.settingsContents is { } settingsWindow) settingsWindow.Refresh();
	}
}
