/// <summary>
/// Applying the toggle asks the prop manager to reapply its demolition setting.
/// </summary>
public class DestructionToggleSettingDefinition : ToggleSettingDefinition {
	public DestructionToggleSettingDefinition(OctDatGlobalInitializer initializer) : base(initializer) {
	}
	
	public override void Apply() {
		base.Apply();
		Manager<PropManager>.Instance.ApplyDemolitionSetting();
	}
}
