/// <summary>
/// Abstract store for setting values keyed by definition, with set, get and remove.
/// </summary>
public abstract class SettingsStore {
	public abstract void SetValue(SettingDefinition definition, object value);
	public abstract object GetValue(SettingDefinition definition);
	public abstract void RemoveValue(SettingDefinition definition);
}
