/*
 * Keeps game-scoped setting values in memory, keyed by definition. A missing entry reads as null,
 * so the definition falls back to its default.
 */
using System.Collections.Generic;

public class GameSettingsStore : SettingsStore {
	public Dictionary<SettingDefinition, object> gameSettings = new Dictionary<SettingDefinition, object>();
	
	public GameSettingsStore() {
	}
	
	public GameSettingsStore(OctSaveInitializer initializer) {
	}
	
	/// <summary>
	/// Drops every stored value, returning all game settings to their defaults.
	/// </summary>
	public void Reset() {
		gameSettings.Clear();
	}
	
	public override void SetValue(SettingDefinition definition, object value) {
		gameSettings[definition] = value;
	}
	
	public override object GetValue(SettingDefinition definition) {
		if(gameSettings.TryGetValue(definition, out object value)) return value;
		return null;
	}
	
	public override void RemoveValue(SettingDefinition definition) {
		gameSettings.Remove(definition);
	}
}
