/*
 * A setting whose value is one string from a list. Clicking its label opens a selection popup, and
 * the picked option is written through SetValue.
 */
using System.Collections.Generic;

public class ChoiceSettingDefinition : SettingDefinition {
	public string defaultValue;
	public List<string> choices = new List<string>();
	
	public ChoiceSettingDefinition(OctDatGlobalInitializer initializer) : base(initializer) {
	}
	
	public virtual void Choose() {
		var popup = (UISelectionPopupWindowContents) Manager<UIManager>.Instance.AddPopoutWindow(UIElementBehavior.current).InstanceContents<UISelectionPopupWindowContents>();
		// Each option uses its text as both label and payload, so Chosen receives the chosen
		// string.
		foreach(var choice in choices)popup.AddOption(choice, choice);
		popup.AddCallback(Chosen);
	}
	
	public virtual void Chosen(string option, object obj) {
		SetValue(option);
	}
	
	public override void CreateUI(UILayoutBehavior parent) {
		Manager<UIManager>.Instance.AddClickableLabel(parent, GetValue() as string, Choose).SizeWidthToContent();
	}
	
	public override object DefaultValue() {
		return defaultValue;
	}
}
