/*
 * Shows up to ten objective rows in a recycled scroll list and re-reads the objective count every
 * frame in Update. The list calls DisplayObjective or DisplayBlankObjective for each row slot and
 * uses FilterObjective as its filter, which is true for Hidden objectives. Each row holds an
 * indent spacer, a 42-wide progress label with a checkmark image centred on it, and a caption that
 * provides the tooltip.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Displays a list of visible objectives.
/// </summary>
public class UIObjectivesWindowContents : UIWindowContents {

	private UILayoutBehavior[] objectiveLayouts = new UILayoutBehavior[10];
	private UIPaddingBehavior[] objectiveIndents = new UIPaddingBehavior[10];
	private UILabelBehavior[] objectiveProgress = new UILabelBehavior[10];
	private UIImageBehavior[] objectiveMarks = new UIImageBehavior[10];
	private UILabelBehavior[] objectiveCaptions = new UILabelBehavior[10];
	private UIVerticalScrollList objectiveScrollList;

	public const int DisplayedObjectives = 10;

	/// <summary>
	/// Fills row disp with the objective at index entry, styling it by depth, completion and fade
	/// progress.
	/// </summary>
	private void DisplayObjective(int disp, int entry) {
		Objective obj = Manager<ObjectivesManager>.Instance.GetObjective(entry);
		// fadeProgress is clamped to 0..1 before easing; at 0 the row is invisible and pushed 100
		// units right, at 1 it is fully opaque and in place.
		float fade = EasingFunction.EaseOutBack(0, 1, Mathf.Clamp(obj.fadeProgress, 0, 1));
		FontStyles style = FontStyles.Bold;
		Color color = ManagerBehavior.Instance.titleTextColor;
		int indent = 0;
		// Top-level objectives stay bold in the title colour with no indent; objectives that have
		// both a parent and children use indent 15 and the header colour.
		if(obj.parent != null) {
			if(obj.children != null) {
				indent = 15;
				color = ManagerBehavior.Instance.headerTextColor;
			} else {
				// Leaf objectives are plain white, indented 30 under a grandparent or 15 directly
				// under a top-level parent.
				if(obj.parent.parent != null) indent = 30;
				else indent = 15;

				color = Color.white;
				style = FontStyles.Normal;
			}
		}
		if(!obj.complete) {
			if(obj.optional) {
				color = Color.Lerp(color, Color.black, 0.15f);
			}
			// A count such as "3 / 5" is shown only when of is above zero, in the same colour and
			// style as the caption.
			if(obj.of > 0) objectiveProgress[disp].SetText(""+obj.progress+" / "+obj.of).SetFontColor(color).SetFontStyle(style);
			else objectiveProgress[disp].SetText(null);
        } else {
			objectiveProgress[disp].SetText(null);
			// Completed objectives drop the count and are drawn at half alpha before the fade is
			// applied, so at full fade their alpha is 0.5.
			color = color.WithAlpha(0.5f);
		}
		color = color.WithAlpha(color.a * fade);
		objectiveIndents[disp].SetWidth(indent);
		// Caption width is 307 minus the indent, e.g. 277 at indent 30, so the indent and caption
		// together always span 307.
		objectiveCaptions[disp].SetText(obj.caption).SetFontColor(color).SetFontStyle(style).SetObject(obj).SetRaycastTarget(true).SetWidth(307-indent);
		// The checkmark replaces the blank texture only for completed objectives, sitting in the
		// column where the count would be.
		objectiveMarks[disp].SetTexture(obj.complete ? ManagerBehavior.Instance.checkUISprite.texture : ManagerBehavior.Instance.BlankTexture).SetColor(color);
		objectiveLayouts[disp].SetAnchoredPosition(new Vector3(100*(1-fade), 0));
	}

	private void DisplayBlankObjective(int disp) {
		objectiveIndents[disp].SetWidth(0);
		// Raycasts are turned off and the object is cleared so an empty row cannot raise a
		// tooltip.
		objectiveCaptions[disp].SetText(null).SetWidth(307).SetObject(null).SetRaycastTarget(false);
		objectiveProgress[disp].SetText(null);
		objectiveMarks[disp].SetTexture(ManagerBehavior.Instance.BlankTexture);
		objectiveLayouts[disp].SetAnchoredPosition(Vector3.zero);
	}

	private void ObjectiveTooltip(UIWindowBehavior window) {
		// The caption label carries its Objective through SetObject, so this gets null for blank
		// rows.
		Objective obj = UIElementBehavior.current.obj as Objective;
		if(obj != null) {
			if(obj.tooltip != null) {
				TextTooltipWindowContents.InstanceTooltip(window, obj.tooltip);
			}
		}
	}

	protected override void Awake() {
		base.Awake();
		window.SetColor(Color.clear).SetRaycastTarget(false);
		objectiveScrollList = (UIVerticalScrollList)Manager<UIManager>.Instance.AddVerticalScrollList(window, DisplayedObjectives, DisplayObjective, DisplayBlankObjective, FilterObjective, true, UIVerticalScrollList.Direction.TopToBottom, 1).SetRaycastTarget(false);
		for(int i = 0; i < DisplayedObjectives; i++) {
			UIPaddingBehavior padding = (UIPaddingBehavior)Manager<UIManager>.Instance.AddPadding(objectiveScrollList).SetHeight(21).SetWidth(350).SetRaycastTarget(false);
			// The horizontal group is pinned to the left-middle of its fixed 350x21 slot, so
			// DisplayObjective's anchored X offset slides the row sideways without disturbing the
			// layout.
			objectiveLayouts[i] = (UILayoutBehavior)Manager<UIManager>.Instance.AddHorizontalGroup(padding).SetChildAlignment(TextAnchor.MiddleRight).SetPivot(new Vector2(0, 0.5f)).SetAnchoredPositionWithAnchors(Vector3.zero, new Vector2(0, 0.5f), new Vector2(0, 0.5f));
			objectiveIndents[i] = (UIPaddingBehavior)Manager<UIManager>.Instance.AddPadding(objectiveLayouts[i]).SetWidth(0).SetRaycastTarget(false);
			objectiveProgress[i] = (UILabelBehavior)Manager<UIManager>.Instance.AddLabel(objectiveLayouts[i], "", false).SetFontColor(ManagerBehavior.Instance.headerTextColor).SetFontStyle(FontStyles.Bold).SetFontSize(17).SetHeight(21).SetWidth(42).SetRaycastTarget(false);
			objectiveMarks[i] = (UIImageBehavior)Manager<UIManager>.Instance.AddImage(objectiveProgress[i], ManagerBehavior.Instance.BlankTexture).SetWidth(21).SetHeight(21).SetAnchoredPositionWithAnchors(new Vector3(0, 0), new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f)).SetRaycastTarget(false);
			objectiveCaptions[i] = (UILabelBehavior)Manager<UIManager>.Instance.AddLabel(objectiveLayouts[i], "", true).SetFontColor(ManagerBehavior.Instance.headerTextColor).SetFontStyle(FontStyles.Bold).SetFontSize(17).SetOverflowMode(TextOverflowModes.Overflow).SetHeight(21).SetWidth(307).SetTooltipProvider(ObjectiveTooltip);
		}
	}
	
	private bool FilterObjective(int entry) {
		return Manager<ObjectivesManager>.Instance.GetObjective(entry).visibility == Objective.Visibility.Hidden;
	}

	protected override void Update() {
		base.Update();
		// Refreshing every frame keeps fade animations moving and shows added or changed
		// objectives without any change notification.
		objectiveScrollList.Refresh(Manager<ObjectivesManager>.Instance.GetObjectiveCount());
	}
}
