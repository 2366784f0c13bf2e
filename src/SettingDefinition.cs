/*
 * Base of every setting. It registers with its category and reads its value from the store picked
 * by the category's global flag. Each write stores the value, applies it and refreshes an open
 * settings window.
 */
using UnityEngine;

public abstract class SettingDefinition : OctDatGlobal {
	public SettingScope scope;
	public SettingsCategory category;
	public string name;
	public int order;
	public string tooltip;
	protected static bool RefreshOnChange = true;
	public abstract object DefaultValue();
	public abstract void CreateUI(UILayoutBehavior parent);
	
	public SettingDefinition(OctDatGlobalInitializer initializer) : base(initializer) {
	}
	
	public override void PostInit() {
		base.PostInit();
		if(category is not null)category.AddSetting(this);
	}
	
	public bool IsRelevant() {
		if(scope == SettingScope.Universal) return true;
		// Debug settings count only when debug content is included. Any scope other than Universal
		// and Debug is never relevant.
		return scope == SettingScope.Debug && ManagerBehavior.IncludeDebug;
	}
	
	public virtual object GetValue() {
		return this.SettingsStore().GetValue(this) ?? DefaultValue();
	}
	
	public virtual void SetValue(object value) {
		if(this.SettingsStore() is GlobalSettingsStore) {
			// The global store keeps only values that differ from the default, so choosing the
			// default deletes the saved key.
			if(value.Equals(DefaultValue())) this.SettingsStore().RemoveValue(this); else this.SettingsStore().SetValue(this, value);
		}else this.SettingsStore().SetValue(this, value);
		Apply();
		if(Manager<SettingsManager>.Instance.settingsContents is { } settings && RefreshOnChange) settings.Refresh();
	}
	
	public virtual void LoadFromPlayerPrefs() {
	}
	
	public virtual void Apply() {
	}
	
	public virtual Color LabelColor() {
		return Manager<UIManager>.Instance.sharedAssets.defaultColor;
	}
	
 	public SettingsStore SettingsStore() {
		if(!category.@global) return Manager<SettingsManager>.Instance.gameSettings;
		return Manager<SettingsManager>.Instance.globalSettings;
	}
}
