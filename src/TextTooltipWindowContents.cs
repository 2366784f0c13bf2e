/// <summary>
/// Shows one wrapping label whose text InstanceTooltip stores before Start builds it.
/// </summary>
public class TextTooltipWindowContents : UIWindowContents {

	public string text;

	protected override void Start() {
		base.Start();

		Manager<UIManager>.Instance.AddLabel(window, text).SetWrapping(true).SizeWidthToContent().SizeHeightToContent();
	}

	public static void InstanceTooltip(UIWindowBehavior popup, string text) {
		popup.InstanceContents<TextTooltipWindowContents>().text = text;
	}
}
