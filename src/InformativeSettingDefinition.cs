/*
 * A read-only setting that shows fixed text, optionally styled as a header. Its value is its
 * default, and SetValue ignores writes.
 */
using UnityEngine;

public class InformativeSettingDefinition : SettingDefinition {
	public bool header;
	public string defaultValue;
	
	public InformativeSettingDefinition(OctDatGlobalInitializer initializer) : base(initializer) {
	}
	
	public override object DefaultValue() {
		return defaultValue;
	}
	
	public override object GetValue() {
		return DefaultValue();
	}
	
	public override void SetValue(object value) {}
	
	/// <summary>
	/// Header rows use the header text color.
	/// </summary>
	public override Color LabelColor() {
		if(header) return ManagerBehavior.Instance.headerTextColor;
		return base.LabelColor();
	}
	
	public override void CreateUI(UILayoutBehavior parent) {
		// When there is no text, no label is added.
		if(defaultValue != null)Manager<UIManager>.Instance.AddLabel(parent, GetValue() as string).SetAlignment(TMPro.TextAlignmentOptions.Center).SetOverflowMode(TMPro.TextOverflowModes.Overflow).SetWidth(175);
	}
}
