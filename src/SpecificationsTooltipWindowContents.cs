/*
 * Shows a specifications set: its name, a tile count for room types with a positive size, and each
 * specification evaluated into the window. InstanceTooltip stores the set before Start reads it,
 * and a null set adds no contents.
 */
using System.Collections.Generic;
using TMPro;

public class SpecificationsTooltipWindowContents : UIWindowContents {
	private Specifications specs;

	protected override void Start() {
		base.Start();

		Manager<UIManager>.Instance.AddLabel(window, specs.name).SetFontColor(ManagerBehavior.Instance.titleTextColor).SetFontStyle(FontStyles.Bold).SizeWidthToContent();

		if(specs is RoomType roomType && roomType.size > 0)
            Manager<UIManager>.Instance.AddLabel(window, $"{roomType.size}  Tiles")
				.SizeWidthToContent();

		if(specs.specifications.Count > 0) {
			// One workspace serves every Evaluate call and is handed back after the loop. With
			// more than one specification, they are indented one level under an All of label.
			List<BelongingFacet> blWorkspace = Specification.AllocWorkspace();
			UILabelBehavior lbl = null;

			if(specs.specifications.Count > 1)
				lbl = (UILabelBehavior)Manager<UIManager>.Instance.AddLabel(window, "All of").SizeWidthToContent();

			foreach(Specification specification in specs.specifications) 
				specification.Evaluate(null, ref blWorkspace, lbl != null ? 1 : 0, window);

			Specification.ReleaseWorkspace(blWorkspace);
		}
	}

	public static void InstanceTooltip(UIWindowBehavior popup, Specifications specs) {
		if(specs != null)
			popup.InstanceContents<SpecificationsTooltipWindowContents>().specs = specs;
	}
}
