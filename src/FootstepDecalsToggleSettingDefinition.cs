/// <summary>
/// Shows or hides the decal system's game object to match the toggle each time the setting is
/// applied.
/// </summary>
public class FootstepDecalsToggleSettingDefinition : ToggleSettingDefinition {
	public FootstepDecalsToggleSettingDefinition(OctDatGlobalInitializer initializer) : base(initializer) {
	}
	
	public override void Apply() {
		base.Apply();
		ManagerBehavior.Instance.decalSystem.gameObject.SetActive((bool) GetValue());
	}
}
