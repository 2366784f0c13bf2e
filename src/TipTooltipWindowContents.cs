/// <summary>
/// Shows a tip's details as one label with 6-unit spacing; InstanceTooltip stores the tip before
/// Start reads it.
/// </summary>
public class TipTooltipWindowContents : UIWindowContents {

	TipDefinition tip;

	protected override void Start() {
		base.Start();

		window.SetSpacing(6);
		Manager<UIManager>.Instance.AddLabel(window, tip.details).SizeWidthToContent().SizeHeightToContent();
	}

	public static void InstanceTooltip(UIWindowBehavior popup, TipDefinition tip) {
		popup.InstanceContents<TipTooltipWindowContents>().tip = tip;
	}
}
