/*
 * Shows how long the player's food will last as a small HUD badge with a tooltip. Start builds a
 * fixed 52x52 background with a centred icon and a right-aligned countdown label. Update calls
 * Refresh every frame, which turns the kingdom's days of food into a time span and colours it by
 * urgency. With no player kingdom the whole badge is hidden.
 */
using TMPro;
using UnityEngine;

public class UIFoodRemainingWindowContents : UIWindowContents {
	private UIImageBehavior background;
	private UIImageBehavior icon;
	private UILabelBehavior remainingLabel;
	private string tooltip;

	protected override void Start() {
		base.Start();
		window.SetPadding(new RectOffset());
		window.SetColor(Color.clear);
		window.SetTooltipProvider(new UIElementBehaviorTooltipProvider(FoodRemainingTooltipWindowContents.InstanceTooltip));
		// Lets clicks pass through the badge to the world.
		window.SetBlockWorldClick(false);

		background = (UIImageBehavior)Manager<UIManager>.Instance.AddImage(window, FoodRemainingUIAssets.Instance.background, false, 1)
			.SetWidth(52)
			.SetHeight(52);

		icon = (UIImageBehavior)Manager<UIManager>.Instance.AddImage(background, FoodRemainingUIAssets.Instance.icon, true, 1)
			.SetAnchoredPositionWithAnchors(Vector3.zero, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f));

		// The label starts as "5y" until the first Refresh. It sits 4 units left of and 14 up from
		// the bottom-right corner, and its right pivot makes it grow leftward.
		remainingLabel = (UILabelBehavior)Manager<UIManager>.Instance.AddLabel(background, "5y", false)
			.SetAlignment(TextAlignmentOptions.Right)
			.SizeWidthToContent()
			.SetPivot(new Vector2(1, 0.5f))
			.SetAnchoredPositionWithAnchors(new Vector2(-4, 14), new Vector2(1, 0), new Vector2(1, 0));
	}

	public override void Refresh() {
		base.Refresh();
		if (Manager<KingdomManager>.Instance.playerKingdom != null) {
			background.SetActive(true);
			float daysOfFood = Manager<KingdomManager>.Instance.playerKingdom.DaysOfFood();
			// Builds an absolute time of now plus the days of food in seconds, so TimeUntil can
			// format it. For example, 3 days gives seconds + 3 × SecondsPerDay.
			remainingLabel.SetText(Manager<TimeManager>.Instance.TimeUntil(Manager<TimeManager>.Instance.seconds + TimeManager.SecondsPerDay * daysOfFood));

			// Under 2 days uses the bad colour, from 2 up to under 4 uses preferenceColors[1] (for
			// example, 3.5 days), and 4 or more uses the default colour at half alpha.
			if (daysOfFood < 2) {
				icon.SetColor(ManagerBehavior.Instance.badUIColor);
				remainingLabel.SetFontColor(ManagerBehavior.Instance.badUIColor);
			} else if (daysOfFood < 4) {
				icon.SetColor(ManagerBehavior.Instance.preferenceColors[1]);
				remainingLabel.SetFontColor(ManagerBehavior.Instance.preferenceColors[1]);
			} else {
				icon.SetColor(OctoberUtils.WithAlpha(Manager<UIManager>.Instance.sharedAssets.defaultColor, 0.5f));
				remainingLabel.SetFontColor(OctoberUtils.WithAlpha(Manager<UIManager>.Instance.sharedAssets.defaultColor, 0.5f));
			}
		} else {
			background.SetActive(false);
		}
	}

	protected override void Update() {
		base.Update();
		Refresh();
	}
}
