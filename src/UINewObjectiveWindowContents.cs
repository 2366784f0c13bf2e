/*
 * Shows a transparent, click-through toast with a "New Objective" heading and the objective's
 * caption. Awake builds both labels at zero alpha and plays a stinger, and SetObjective writes
 * into objectiveLabel, so it only works once Awake has run. Start queues the whole fade-in, hold,
 * fade-out and slide sequence on the window's animations, then closes the window. targetPosition
 * is copied into the slide animation when Start runs, so SetTargetPosition has to be called before
 * Start to take effect.
 */
using TMPro;
using UnityEngine;

/// <summary>
/// Displays the name of the latest objective as a popup on all window scenes.
/// </summary>
public class UINewObjectiveWindowContents : UIWindowContents {
	/// <summary>
	/// The displayed objective.
	/// </summary>
	public Objective objective { get; private set; }

	public void SetObjective(Objective objective) {
		this.objective = objective;
		objectiveLabel.SetText(objective.caption);
	}

	private Vector3 targetPosition;

	public void SetTargetPosition(Vector3 targetPosition) {
		this.targetPosition = targetPosition;
	}

	//Whether the new objective notification has completed its routine.

	public bool complete { get; private set; }
	private UILabelBehavior toastLabel;
	private UILabelBehavior objectiveLabel;

	protected override void Awake() {
		base.Awake();
		window.SetColor(Color.clear);
		window.SetRaycastTarget(false);
		window.SetChildAlignment(TextAnchor.MiddleCenter);
		toastLabel = (UILabelBehavior)Manager<UIManager>.Instance.AddLabel(window, "New Objective", false).SetAlignment(TextAlignmentOptions.Center).SetFontStyle(FontStyles.Bold | FontStyles.SmallCaps).SetFontSize(36).SetFontColor(ManagerBehavior.Instance.titleTextColor.WithAlpha(0)).SizeHeightToContent().SizeWidthToContent();
		objectiveLabel = (UILabelBehavior)Manager<UIManager>.Instance.AddLabel(window, "", false).SetFontStyle(FontStyles.Bold).SetAlignment(TextAlignmentOptions.Center).SetFontSize(17).SetFontColor(ManagerBehavior.Instance.headerTextColor.WithAlpha(0)).SizeHeightToContent().SizeWidthToContent();
		Manager<MusicManager>.Instance.PlayStinger("/Music/neutralToast.ogg", false);
	}

	protected override void Start() {
		base.Start();
		// The sequence is offset from whatever is already scheduled: if End() returns 1, the
		// heading fades in over 1 to 1.5, the caption over 1.25 to 1.75, and the sound plays at
		// 1.5.
		float time = window.anims.End();
		// The from and to colours keep the label's RGB from Awake and change only alpha, so the
		// text keeps its theme colour while it fades.
		window.anims.AnimateColor(time, time + 0.5f, toastLabel.SetFontColor, toastLabel.fontColor.WithAlpha(0), toastLabel.fontColor.WithAlpha(1), EasingFunction.Ease.EaseOutCubic);
		window.anims.AnimateColor(time + 0.25f, time + 0.75f, objectiveLabel.SetFontColor, objectiveLabel.fontColor.WithAlpha(0), objectiveLabel.fontColor.WithAlpha(1), EasingFunction.Ease.EaseOutCubic);
		window.anims.AnimateAction(time + 0.5f, () => { Manager<UIManager>.Instance.PlayAudio(global::Manager<global::AudioManager>.Instance.@global.GetHandle("ObjectiveNew")); });
		// complete turns true two seconds in, well before the fade-out starts at +4, so callers
		// polling it see the toast as done while it is still on screen.
		window.anims.AnimateAction(time + 2, () => { complete = true; });
		window.anims.AnimateColor(time + 4, time + 4.75f, toastLabel.SetFontColor, toastLabel.fontColor.WithAlpha(1), toastLabel.fontColor.WithAlpha(0), EasingFunction.Ease.EaseInOutCubic);
		window.anims.AnimateColor(time + 4, time + 4.75f, objectiveLabel.SetFontColor, objectiveLabel.fontColor.WithAlpha(1), objectiveLabel.fontColor.WithAlpha(0), EasingFunction.Ease.EaseInOutCubic);
		RectTransform rt = transform as RectTransform;
		// The slide starts from the current anchored position and runs to +5, one quarter second
		// past the fades, making it the last animation queued.
		window.anims.AnimateVector(time + 4, time + 5, window.SetAnchoredPosition, (Vector3)rt.anchoredPosition, targetPosition, EasingFunction.Ease.EaseInOutCubic);
		// Because End() is read after everything else is queued, Close runs only when the slide
		// finishes, e.g. at 6 when the sequence began at 1.
		window.anims.AnimateAction(window.anims.End(), window.Close);
	}
}
