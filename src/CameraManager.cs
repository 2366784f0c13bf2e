/*
 * Drives the game camera every tick, either as a free overhead camera that pans, zooms, orbits and
 * follows the floor, or as an over-the-shoulder camera locked to one character, with an aim
 * reticle and third-person HUD windows. Tick smooths the frame time, advances fade and shake, then
 * branches on thirdPersonTarget, and both branches call the local Rotate function to move the view
 * angles. BeginInitialization must run before the third-person methods, because it builds the
 * reticle, label arrays and windows they touch. Capture mode adds inertial motion, speed scaling
 * and recording and playback of camera keys.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using Shapes;
using Oct;
using TMPro;
using System.Collections.Generic;
using static CharacterBehavior;
using static Zone;

/// <summary>
/// One sample of the free camera taken each tick while recording. t is seconds since recording
/// began. valid separates a real key from default(CameraKey), which playback gets when no key lies
/// before or after the current time.
/// </summary>
public struct CameraKey {
	public bool valid;
	public float t;
	public Vector3 pos;
	public float zoom;
	public Vector3 rot;
	public float height;
}

/// <summary>
/// Position, height, zoom and angles each come as a target value that input writes and a current
/// value that Tick eases toward it. Code that must place the camera at once writes both, as
/// SetEuler, FocusOn with snap and the exit path of SetThirdPersonTarget do.
/// </summary>
public class CameraManager : Manager<CameraManager> {
	/// <summary>
	/// Number of character-specific control rows; the Add methods drop an entry once all rows are
	/// in use.
	/// </summary>
	public const int ThirdPersonControlCount = 5;
	public const int ThirdPersonGlobalControlCount = 5;
	public const bool DebugFindShot = false;
	/// <summary>
	/// MinZoom and MaxZoom clamp only scroll zoom outside capture mode; SetTargetZoom and
	/// capture-mode scrolling are not clamped.
	/// </summary>
	public const float MinZoom = 1.5f;
	public const float MaxZoom = 75f;
	enum CapturePlayback { None, Capture, Playback }

	/// <summary>
	/// Record toggles between None and Capture. Play toggles Playback, and enters it only when at
	/// least one key exists.
	/// </summary>
	CapturePlayback capturePlayback;

	List<CameraKey> captureKeys = new List<CameraKey>();

	/// <summary>
	/// Floor-based height that the free camera's height eases toward; the third-person branch sets
	/// height directly instead.
	/// </summary>
	float targetHeight;
	public bool thirdPersonCursor { get; private set; }

	/// <summary>
	/// true frees the mouse for management: cursor unlocked, lists shown, HUD windows and reticle
	/// hidden, aim cleared and the current interactee selected. false locks the cursor, shows the
	/// HUD, closes popups, clears selection and sets time speed 2.
	/// </summary>
	public void SetThirdPersonCursor(bool enabled) {
		thirdPersonCursor = enabled;
		Cursor.lockState = thirdPersonCursor ? CursorLockMode.None : CursorLockMode.Locked;
		Cursor.visible = thirdPersonCursor;
		Manager<ToolsManager>.Instance.UpdateToolbarVisibility();
		Manager<UIManager>.Instance.trayWindow.Refresh();
		Manager<ListsManager>.Instance.SetListsVisible(enabled);
		if (!enabled) {
			thirdPersonAbilities.window.SetActive(true);
			thirdPersonControlWindow.SetActive(true);
			thirdPersonInventory.window.SetActive(true);
			thirdPersonStatus.window.SetActive(true);
			Manager<UIManager>.Instance.ClosePopups();
			Manager<SelectionManager>.Instance.ClearSelection(true);
			Manager<TimeManager>.Instance.SetSpeed(2);
		} else {
			thirdPersonAbilities.window.SetActive(false);
			thirdPersonControlWindow.SetActive(false);
			thirdPersonInventory.window.SetActive(false);
			thirdPersonStatus.window.SetActive(false);
			reticle.SetActive(false);
			thirdPersonAimTarget = Vector3.zero;
			SetThirdPersonAimTargetActor(null);
			if (thirdPersonInteractee != null) {
				Manager<SelectionManager>.Instance.Select(thirdPersonInteractee, false, true, true);
			}
		}
		Manager<CharacterManager>.Instance.RefreshUI();
	}

	public CharacterBehavior thirdPersonInteractee { get; private set; }

	/// <summary>
	/// Refreshes the previous and the new interactee so that each one's UI follows the change; if
	/// both are the same object it is refreshed twice.
	/// </summary>
	public void SetThirdPersonInteractee(CharacterBehavior thirdPersonInteractee) {
		var prev = this.thirdPersonInteractee;
		this.thirdPersonInteractee = thirdPersonInteractee;
		if (prev != null) {
			prev.RefreshUI();
		}
		if (thirdPersonInteractee != null) {
			thirdPersonInteractee.RefreshUI();
		}
	}

	/// <summary>
	/// Without snap, only the free camera eases zoom toward this target; the third-person branch
	/// overwrites targetZoom every tick.
	/// </summary>
	public void SetTargetZoom(float targetZoom, bool snap = false) {
		this.targetZoom = targetZoom;
		if (snap) {
			zoom = targetZoom;
		}
	}

	public float zoom { get; private set; } = 15;
	float targetZoom = 15;
	public float height { get; private set; }
	public Vector3 targetPos { get; private set; }
	public Vector3 pos { get; private set; }
	public Vector3 targetEuler { get; private set; } = new Vector3(45, 45);
	public Vector3 euler { get; private set; } = new Vector3(45, 45);


	/// <summary>
	/// Sets both target and current angles, so nothing eases. Pitch is clamped to -30..89 while
	/// following a character, so the camera can look up, and to 0..89 otherwise. Yaw is wrapped
	/// into 0..360, e.g. -30 % 360 = -30, then +360 = 330.
	/// </summary>
	public void SetEuler(Vector3 euler) {
		if (thirdPersonTarget != null) {
			euler.x = Mathf.Clamp(euler.x, -30, 89);
		} else {
			euler.x = Mathf.Clamp(euler.x, 0, 89);
		}
		euler.y = euler.y % 360;
		if (euler.y < 0) {
			euler.y += 360;
		}
		this.targetEuler = euler;
		this.euler = euler;
	}

	/// <summary>
	/// Multiplies every camera speed. In capture mode Faster and Slower scale it by 1.25; outside
	/// capture mode Tick resets it to 1 each tick.
	/// </summary>
	[OctSaveIgnoreField] float velScale = 1;

	/// <summary>
	/// fadeStart and fadeEnd are in real seconds since startup, so fades run while game time is
	/// paused or scaled.
	/// </summary>
	[field: OctSaveIgnoreField] public float fadeEnd { get; private set; }

	[OctSaveIgnoreField] float fadeStart;
	[OctSaveIgnoreField] Color fadeFrom = Color.clear;
	[OctSaveIgnoreField] Color fadeTo = Color.clear;
	
	/// <summary>
	/// The last five unscaled frame times, used by Tick to smooth dt.
	/// </summary>
	[OctSaveIgnoreField] List<float> deltas = new List<float>();

	public bool cinematic;

	/// <summary>
	/// Besides the letterbox, shifts the top HUD anchors down 100 and the bottom ones up 100 so the
	/// bars do not cover them. Nothing here runs when there is no letterbox object.
	/// </summary>
	public void SetCinematic(bool cinematic) {
		this.cinematic = cinematic;
		if (ManagerBehavior.Instance.letterbox != null) {
			ManagerBehavior.Instance.letterbox.SetActive(cinematic);
			ManagerBehavior.Instance.upperLeft.rect.offsetMax = new Vector2(0, cinematic ? -100 : 0);
			ManagerBehavior.Instance.upperCenter.rect.offsetMax = new Vector2(0, cinematic ? -100 : 0);
			ManagerBehavior.Instance.upperRight.rect.offsetMax = new Vector2(0, cinematic ? -100 : 0);
			ManagerBehavior.Instance.bottomLeft.rect.offsetMin = new Vector2(0, cinematic ? 100 : 0);
			ManagerBehavior.Instance.bottomCenter.rect.offsetMin = new Vector2(0, cinematic ? 100 : 0);
			ManagerBehavior.Instance.bottomRightOuter.rect.offsetMin = new Vector2(0, cinematic ? 100 : 0);
		}
	}

	[field: OctSaveIgnoreField] public bool thirdPersonAiming { get; private set; }

	public void SetThirdPersonAiming(bool thirdPersonAiming) {
		this.thirdPersonAiming = thirdPersonAiming;
	}

	/// <summary>
	/// Height of the follow pivot above the character's feet, eased by Tick between 0.5 and 0.75.
	/// </summary>
	public float thirdPersonOffset { get; private set; } = 1;
	/// <summary>
	/// Preferred camera distance behind the pivot; the actual distance is shortened each tick by
	/// collision.
	/// </summary>
	public float thirdPersonDist { get; private set; } = 2.12f;

	public Character thirdPersonTarget { get; private set; }

	/// <summary>
	/// Releases control of the old target first. With a target, distance becomes zoom, target zoom
	/// and follow distance at once, and the HUD windows are bound to the character. With null, the
	/// camera returns to free mode at the old pivot, raised by HotdogTest so the line to the camera
	/// spot clears terrain and water, with aiming cleared.
	/// </summary>
	public void SetThirdPersonTarget(Character target, bool control = true, float distance = 2) {
		if (thirdPersonTarget != null && thirdPersonTarget.controlled) {
			thirdPersonTarget.SetControlled(false);
		}
		thirdPersonTarget = target;
		// Cleared by direct assignment, so no RefreshUI is called for the old interactee here.
		thirdPersonInteractee = null;
		if (target != null) {
			zoom = targetZoom = thirdPersonDist = distance;
			target.SetControlled(control);
			thirdPersonControlWindow.SetActive(true);
			thirdPersonInventory.SetCharacter(target);
			thirdPersonAbilities.SetCharacter(target);
			thirdPersonStatus.SetCharacter(target);
			thirdPersonInventory.window.SetActive(true);
			thirdPersonAbilities.window.SetActive(true);
			thirdPersonStatus.window.SetActive(true);
			Manager<ListsManager>.Instance.SetListsVisible(false);
			Manager<UIManager>.Instance.trayWindow.Refresh();
			Manager<TimeManager>.Instance.SetSpeed(2);
			if (Manager<PropManager>.Instance.layered) {
				Manager<PropManager>.Instance.ToggleLayered(true);
			} else {
				Manager<PropManager>.Instance.RoofsToggled();
			}
			Manager<SelectionManager>.Instance.ClearSelection(true);
			// The cursor starts free only when a conversation is in progress; otherwise it is
			// locked for direct control.
			SetThirdPersonCursor(Manager<ConversationManager>.Instance.inConversation);
		} else {
			Cursor.lockState = CursorLockMode.None;
			Cursor.visible = true;
			targetPos = pos;
			targetZoom = zoom;
			Quaternion rot = Quaternion.Euler(targetEuler);
			// The camera spot lies targetZoom units back along the current view direction;
			// HotdogTest sweeps from it to the pivot and raises the pivot.
			Vector3 cpos = pos + (rot * new Vector3(0, 0, -targetZoom));
			Vector3 from = pos;
			HotdogTest(cpos, ref from, 0.25f);
			targetPos = pos = from;
			targetHeight = height = from.y;
			thirdPersonAiming = false;
			thirdPersonAimTarget = Vector3.zero;
			SetThirdPersonAimTargetActor(null);
			// The HUD windows are hidden on this path only while the manager is initializing; in
			// later calls they keep their current state.
			if (initializing) {
				reticle.SetActive(false);
				ClearThirdPersonControls();
				thirdPersonControlWindow.SetActive(false);
				thirdPersonInventory.window.SetActive(false);
				thirdPersonAbilities.window.SetActive(false);
				thirdPersonStatus.window.SetActive(false);
			}
			Manager<PropManager>.Instance.RoofsToggled();
			Manager<ToolsManager>.Instance.UpdateToolbarVisibility();
			Manager<ListsManager>.Instance.SetListsVisible(true);
			Manager<UIManager>.Instance.trayWindow.Refresh();
		}
		Manager<CharacterManager>.Instance.RefreshUI();
	}

	public UIWorldIconBehavior reticle { get; private set; }
	public UIThirdPersonInventoryWindowContents thirdPersonInventory { get; private set; }
	public ThirdPersonAbilitiesWindowContents thirdPersonAbilities { get; private set; }
	public ThirdPersonStatusWindowContents thirdPersonStatus { get; private set; }
	public UIWindowBehavior thirdPersonStatusWindow { get; private set; }
	public UIWindowBehavior thirdPersonControlWindow { get; private set; }
	public UILabelBehavior thirdPersonControlTargetLabel { get; private set; }
	/// <summary>
	/// Both label arrays hold one control label and one interaction label per row and are filled
	/// once in BeginInitialization.
	/// </summary>
	public UILabelBehavior[] thirdPersonControlLabels { get; private set; } = new UILabelBehavior[ThirdPersonControlCount];
	public UILabelBehavior[] thirdPersonInteractionLabels { get; private set; } = new UILabelBehavior[ThirdPersonControlCount];
	public UIPaddingBehavior thirdPersonGlobalControlsPadding { get; private set; }
	public UILabelBehavior[] thirdPersonGlobalControlLabels { get; private set; } = new UILabelBehavior[ThirdPersonGlobalControlCount];
	public UILabelBehavior[] thirdPersonGlobalInteractionLabels { get; private set; } = new UILabelBehavior[ThirdPersonGlobalControlCount];

	/// <summary>
	/// A null text marks a row as free for the Add methods. The padding that separates global rows
	/// is hidden until a global control is added again.
	/// </summary>
	public void ClearThirdPersonControls() {
		thirdPersonControlTargetLabel.SetText(null);
		for (int i = 0; i < ThirdPersonControlCount; i++) {
			thirdPersonControlLabels[i].SetText(null);
			thirdPersonInteractionLabels[i].SetText(null);
		}
		thirdPersonGlobalControlsPadding.SetActive(false);
		for (int i = 0; i < ThirdPersonGlobalControlCount; i++) {
			thirdPersonGlobalControlLabels[i].SetText(null);
			thirdPersonGlobalInteractionLabels[i].SetText(null);
		}
	}

	/// <summary>
	/// A null color falls back to the header text color.
	/// </summary>
	public void SetThirdPersonControlTargetText(string text, Color? color = null) {
		if (color == null) {
			color = ManagerBehavior.Instance.headerTextColor;
		}
		thirdPersonControlTargetLabel.SetText(text).SetFontColor((Color)color);
	}

	/// <summary>
	/// Fills the first row whose control label is null and drops the entry when all rows are used.
	/// Unavailable entries show both labels in the disabled color.
	/// </summary>
	public void AddThirdPersonControl(string control, string interaction, bool available = true) {
		for (int i = 0; i < ThirdPersonControlCount; i++) {
			if (thirdPersonControlLabels[i].GetText() == null) {
				thirdPersonControlLabels[i].SetText(control).SetFontColor(available ? Manager<UIManager>.Instance.sharedAssets.defaultColor : ManagerBehavior.Instance.disabledTextColor);
				thirdPersonInteractionLabels[i].SetText(interaction).SetFontColor(available ? Color.white : ManagerBehavior.Instance.disabledTextColor);
				return;
			}
		}
	}

	/// <summary>
	/// Shows the separator padding, then fills the first row whose interaction label is null, with
	/// the same color rules as AddThirdPersonControl.
	/// </summary>
	public void AddThirdPersonGlobalControl(string control, string interaction, bool available = true) {
		thirdPersonGlobalControlsPadding.SetActive(true);
		for (int i = 0; i < ThirdPersonGlobalControlCount; i++) {
			if (thirdPersonGlobalInteractionLabels[i].GetText() == null) {
				thirdPersonGlobalControlLabels[i].SetText(control).SetFontColor(available ? Manager<UIManager>.Instance.sharedAssets.defaultColor : ManagerBehavior.Instance.disabledTextColor);
				thirdPersonGlobalInteractionLabels[i].SetText(interaction).SetFontColor(available ? Color.white : ManagerBehavior.Instance.disabledTextColor);
				return;
			}
		}
	}

	/// <summary>
	/// Shake state: the 2D offset moves toward a target at 10 units per second. Strength drops by
	/// dt each tick, so it acts as remaining duration in seconds. Length scales the amplitude.
	/// </summary>
	Vector2 cameraShakeOffset;
	Vector2 cameraShakeTarget;
	float cameraShakeStrength = 0;
	float cameraShakeLength = 0;

	/// <summary>
	/// Maps the 2D shake offset onto the camera's current right and up axes.
	/// </summary>
	public Vector3 cameraShake {
		get {
			Quaternion rot = Quaternion.Euler(euler);
			return cameraShakeOffset.x * (rot * Vector3.right) + cameraShakeOffset.y * (rot * Vector3.up);
		}
	}

	public void TriggerCameraShake(Character on, float strength, float radius = 1) {
		// Shakes at a point half the character's scaled height above its feet.
		TriggerCameraShake(on.pos + Vector3.up * 0.5f * on.type.scale, strength, radius);
	}

	/// <summary>
	/// The listener is the followed character's chest, or the camera transform with a radius five
	/// times larger. Length is 0.25 × sqrt(1 − dist/radius); with radius 1 and dist 0.75 that is
	/// 0.25 × 0.5 = 0.125. A new shake replaces the current one only if length × strength is at
	/// least the current product, so weak shakes never cut short strong ones.
	/// </summary>
	public void TriggerCameraShake(Vector3 at, float strength, float radius = 1) {
		Vector3 a = Vector3.zero;
		if (thirdPersonTarget != null) {
			a = thirdPersonTarget.pos + Vector3.up * 0.5f;
		} else {
			a = CameraController.Instance.transform.position;
			radius *= 5;
		}
		Vector3 delta = at - a;
		float dist = delta.magnitude;
		if (dist > radius) { return; }
		float len = 0.25f * Mathf.Pow(1 - (dist / radius), 0.5f);
		if (len * strength < cameraShakeStrength * cameraShakeLength) { return; }
		cameraShakeStrength = strength;
		cameraShakeLength = len;
		cameraShakeTarget = Quaternion.Euler(0, Random.value * 360, 0) * Vector3.right * cameraShakeStrength * cameraShakeLength;
	}

	[field: OctSaveIgnoreField] public Actor thirdPersonControlTarget { get; private set; }

	public void SetThirdPersonControlTarget(Actor thirdPersonControlTarget) {
		this.thirdPersonControlTarget = thirdPersonControlTarget;
	}

	[field: OctSaveIgnoreField] public Vector3 thirdPersonAimTarget { get; private set; } = Vector3.zero;
	[field: OctSaveIgnoreField] public Actor thirdPersonAimTargetActor { get; private set; }

	/// <summary>
	/// Refreshes UI only on a real change, for both the old and the new actor, and skips actors
	/// with no behavior.
	/// </summary>
	void SetThirdPersonAimTargetActor(Actor thirdPersonAimTargetActor) {
		if (thirdPersonAimTargetActor != this.thirdPersonAimTargetActor) {
			var prev = this.thirdPersonAimTargetActor;
			this.thirdPersonAimTargetActor = thirdPersonAimTargetActor;
			if (prev != null && prev.behavior != null) {
				prev.behavior.RefreshUI();
			}
			if (this.thirdPersonAimTargetActor != null && this.thirdPersonAimTargetActor.behavior != null) {
				this.thirdPersonAimTargetActor.behavior.RefreshUI();
			}
		}
	}

	[field: OctSaveIgnoreField] public bool captureMode { get; private set; }

	public void SetCaptureMode(bool captureMode) {
		this.captureMode = captureMode;
	}

	[OctSaveIgnoreField] float captureMark;

	/// <summary>
	/// Each shape is destroyed by Tick once real time passes its until value, and all of them are
	/// destroyed by ResetGame.
	/// </summary>
	[field: OctSaveIgnoreField] public List<CameraDebugShape> debugShapes { get; private set; } = new List<CameraDebugShape>();

	/// <summary>
	/// rotating is true while middle mouse or RotateAlt keeps a drag going. panVel and orbitVel are
	/// the smoothed velocities used only in capture mode.
	/// </summary>
	[OctSaveIgnoreField] bool rotating;
	[OctSaveIgnoreField] Vector3 panVel = Vector3.zero;
	[OctSaveIgnoreField] Vector3 orbitVel = Vector3.zero;

	/// <summary>
	/// Builds a hidden 48-pixel reticle and the bottom-centre control window. That window holds a
	/// target label, the control rows as 100-wide right-aligned key labels beside 150-wide
	/// left-aligned descriptions, a 16-high separator and then the global rows. It then builds the
	/// ability, inventory and status windows, all hidden, and registers a debug entry that toggles
	/// capture mode.
	/// </summary>
	public override void BeginInitialization() {
		base.BeginInitialization();
		reticle = Manager<UIManager>.Instance.AddWorldIcon<UIWorldIconBehavior>((Transform)null, Vector3.zero, CameraUIAssets.Instance.aimReticle);
		reticle.SetWidth(48);
		reticle.SetHeight(48);
		reticle.SetColor(Manager<UIManager>.Instance.sharedAssets.defaultColor);
		reticle.SetShowInThirdPerson(true);
		reticle.SetActive(false);
		thirdPersonControlWindow = (UIWindowBehavior)Manager<UIManager>.Instance.AddWindow(ManagerBehavior.Instance.bottomCenter)
			.SetChildAlignment(TextAnchor.LowerCenter);
		thirdPersonControlWindow.SetColor(Color.clear);
		thirdPersonControlWindow.SetActive(false);
		thirdPersonControlWindow.SetPadding(new RectOffset(0, 0, 0, 16));
		thirdPersonControlWindow.SetRaycastTarget(false);
		thirdPersonControlTargetLabel = (UILabelBehavior)Manager<UIManager>.Instance.AddLabel(thirdPersonControlWindow, "")
			.SetFontStyle(FontStyles.SmallCaps)
			.SetFont(ManagerBehavior.Instance.texturina)
			.SetMaterial(ManagerBehavior.Instance.texturinaSemiBold)
			.SetFontSize(24)
			.SetAlignment(TextAlignmentOptions.Center)
			.SizeHeightToContent()
			.SizeWidthToContent();
		for (int i = 0; i < ThirdPersonControlCount; i++) {
			UILayoutBehavior group = Manager<UIManager>.Instance.AddHorizontalGroup(thirdPersonControlWindow)
				.SetSpacing(4);
			thirdPersonControlLabels[i] = (UILabelBehavior)Manager<UIManager>.Instance.AddLabel(group, "")
				.SetAlignment(TextAlignmentOptions.Right)
				.SetWidth(100)
				.SizeHeightToContent();
			thirdPersonInteractionLabels[i] = (UILabelBehavior)Manager<UIManager>.Instance.AddLabel(group, "")
				.SetFontColor(Color.white)
				.SetAlignment(TextAlignmentOptions.Left)
				.SetWidth(150)
				.SizeHeightToContent();
		}
		thirdPersonGlobalControlsPadding = (UIPaddingBehavior)Manager<UIManager>.Instance.AddPadding(thirdPersonControlWindow)
			.SetRaycastTarget(false)
			.SetWidth(1)
			.SetHeight(16);
		for (int i = 0; i < ThirdPersonGlobalControlCount; i++) {
			UILayoutBehavior group = Manager<UIManager>.Instance.AddHorizontalGroup(thirdPersonControlWindow)
				.SetSpacing(4);
			thirdPersonGlobalControlLabels[i] = (UILabelBehavior)Manager<UIManager>.Instance.AddLabel(group, "", false)
				.SetAlignment(TextAlignmentOptions.Right)
				.SetWidth(100)
				.SizeHeightToContent();
			thirdPersonGlobalInteractionLabels[i] = (UILabelBehavior)Manager<UIManager>.Instance.AddLabel(group, "", false)
				.SetFontColor(Color.white)
				.SetAlignment(TextAlignmentOptions.Left)
				.SetWidth(150)
				.SizeHeightToContent();
		}
		UIWindowBehavior ability = (UIWindowBehavior)Manager<UIManager>.Instance.AddWindow(ManagerBehavior.Instance.bottomCenter)
			.SetChildAlignment(TextAnchor.LowerCenter);
		ability.SetColor(Color.clear);
		ability.SetActive(false);
		ability.SetPadding(new RectOffset(0, 0, 0, 8));
		ability.SetRaycastTarget(false);
		thirdPersonAbilities = ability.InstanceContents<ThirdPersonAbilitiesWindowContents>();
		thirdPersonAbilities.SetCharacter(null);
		UIWindowBehavior inventory = (UIWindowBehavior)Manager<UIManager>.Instance.AddWindow(ManagerBehavior.Instance.bottomLeft)
			.SetChildAlignment(TextAnchor.LowerLeft);
		thirdPersonInventory = inventory.InstanceContents<UIThirdPersonInventoryWindowContents>();
		thirdPersonInventory.SetCharacter(null);
		inventory.SetActive(false);
		UIWindowBehavior status = (UIWindowBehavior)Manager<UIManager>.Instance.AddWindow(ManagerBehavior.Instance.bottomMidRight)
			.SetChildAlignment(TextAnchor.LowerRight);
		thirdPersonStatus = status.InstanceContents<ThirdPersonStatusWindowContents>();
		thirdPersonStatus.window.SetActive(false);
		var debugCategory = new TabToolEntry(Manager<ToolsManager>.Instance.debug, null, null, "Camera");
		new TabToolEntry(Manager<ToolsManager>.Instance.debug, debugCategory, null, "Capture Mode").AddActivatedCallback(() => {
			SetCaptureMode(!captureMode);
		});
	}

	/// <summary>
	/// The new fade always starts from the previous target color, not the blended color now
	/// showing. For example, Fade(black, 2) interrupted after 1 second by Fade(clear, 1) starts
	/// from full black. With over = 0, Tick shows the target at once.
	/// </summary>
	public void Fade(Color to, float over) {
		fadeFrom = fadeTo;
		fadeTo = to;
		fadeStart = Time.realtimeSinceStartup;
		fadeEnd = Time.realtimeSinceStartup + over;
	}

	/// <summary>
	/// Destroys the debug shapes, leaves third person, clears cinematic and fade, then restores the
	/// same defaults the field initializers use.
	/// </summary>
	public override void ResetGame() {
		base.ResetGame();
		for (int i = debugShapes.Count - 1; i >= 0; i--) {
			GameObject.Destroy(debugShapes[i].shape.gameObject);
		}
		debugShapes.Clear();
		deltas.Clear();
		SetThirdPersonTarget(null, true, 2);
		SetCinematic(false);
		Fade(Color.clear, 0);
		zoom = 15;
		targetZoom = 15;
		height = 0;
		targetHeight = 0;
		pos = targetPos = Vector3.zero;
		euler = targetEuler = new Vector3(45, 45);
		rotating = false;
		velScale = 1;
		thirdPersonOffset = 1;
		thirdPersonDist = 2.12f;
	}

	/// <summary>
	/// Targets are set to the loaded current values so the camera does not ease after loading. A
	/// loaded follow target gets its HUD bindings and cursor state reapplied.
	/// </summary>
	public override void PostLoad() {
		base.PostLoad();
		targetEuler = euler;
		targetPos = pos;
		if (thirdPersonTarget != null) {
			thirdPersonInventory.SetCharacter(thirdPersonTarget);
			thirdPersonAbilities.SetCharacter(thirdPersonTarget);
			thirdPersonStatus.SetCharacter(thirdPersonTarget);
			Manager<UIManager>.Instance.trayWindow.Refresh();
			Cursor.lockState = thirdPersonCursor ? CursorLockMode.None : CursorLockMode.Locked;
			Cursor.visible = thirdPersonCursor;
			Manager<ToolsManager>.Instance.UpdateToolbarVisibility();
			if (!thirdPersonCursor) {
				Manager<SelectionManager>.Instance.ClearSelection(true);
			}
		}
	}

	/// <summary>
	/// Sweeps a sphere from from toward to and pulls to back to the nearest blocking hit, returning
	/// whether anything blocked. Only terrain, closed doors, colliding foliage and props that are
	/// on a visible layer, not previews, not wall posts, not quarter-tile types and built or
	/// blueprint-visible can block. Characters and demolished props never block. terrainOnly skips
	/// every actor. ignoreZeros skips hits at distance 0.
	/// </summary>
	bool CamHits(Vector3 from, ref Vector3 to, bool terrainOnly = false, bool backfaces = false, bool ignoreZeros = true, float radius = 0.0625f) {
		Vector3 delta = to - from;
		float len = delta.magnitude;
		delta.Normalize();
		bool hit = false;
		if (backfaces) {
			Physics.queriesHitBackfaces = true;
		}
		foreach (RaycastHit hitInfo in Physics.SphereCastAll(from, radius, delta, len)) {
			if (!ignoreZeros || hitInfo.distance > 0) {
				ActorBehavior actorBehavior = hitInfo.transform.gameObject.GetComponentInParent<ActorBehavior>();
				if (actorBehavior != null) {
					if (terrainOnly || actorBehavior is CharacterBehavior || actorBehavior is DemolishedPropBehavior) {
						continue;
					}
					if (actorBehavior is PropBaseBehavior propBaseBehavior) {
						if (!propBaseBehavior.layerVisible || propBaseBehavior.prop == null || propBaseBehavior.prop.type is IQtrTilePlacement || propBaseBehavior.prop is WallPostPropActor || propBaseBehavior.prop.preview || (!propBaseBehavior.prop.buildStarted && !propBaseBehavior.IsBlueprintVisible())) {
							continue;
						}
						if (propBaseBehavior.prop is DoorPropActor doorActor && doorActor.state != DoorPropActor.State.Closed) {
							continue;
						}
					} else if (actorBehavior is FoliageBehavior foliageBehavior) {
						if (((Foliage)foliageBehavior.actor).type.noCollision) {
							continue;
						}
					} else {
						continue;
					}
				} else if (hitInfo.transform.GetComponent<TerrainBehavior>() == null) {
					continue;
				}
				// With backfaces set, returns false at the first qualifying hit whose normal does
				// not point along the sweep.
				if (backfaces && Vector3.Dot(hitInfo.normal, delta) <= 0) {
					return false; // Break if backface hit first
				}
				// Keeps the shortest distance so to ends at the nearest blocker, whatever order
				// the hits arrive in.
				len = Mathf.Min(len, hitInfo.distance);
				hit = true;
			}
		}
		if (backfaces) {
			Physics.queriesHitBackfaces = false;
		}
		to = from + (delta * len);
		return hit;
	}

	/// <summary>
	/// Lifts the pair so to sits at height 16, then sweeps a capsule spanning from and to straight
	/// down. It lowers to by the shortest distance to terrain or water, so to ends just above the
	/// highest such surface under the segment and never below its starting height. The sweep begins
	/// at height 16. In layered view the result is capped at layer + 2.
	/// </summary>
	void HotdogTest(Vector3 from, ref Vector3 to, float radius = 0.0625f) {
		float cheese = 16 - to.y;
		from.y += cheese;
		to.y += cheese;
		float hit = cheese;
		foreach (RaycastHit hitInfo in Physics.CapsuleCastAll(from, to, radius, Vector3.down, cheese)) {
			ActorBehavior actorBehavior = hitInfo.transform.gameObject.GetComponentInParent<ActorBehavior>();
			if (hitInfo.transform.GetComponent<TerrainBehavior>() != null) {
				if (hitInfo.distance < hit) {
					hit = hitInfo.distance;
				}
			} else if (hitInfo.transform.GetComponent<WaterBehavior>() != null) {
				if (hitInfo.distance < hit) {
					hit = hitInfo.distance;
				}
			}
		}
		to.y -= hit;
		if (Manager<PropManager>.Instance.layered) {
			to.y = Mathf.Min(to.y, Manager<PropManager>.Instance.layer + 2);
		}
	}

	public override void Tick(float dt) {
		base.Tick(dt);

		// Reversed loop so RemoveAt does not skip entries.
		for (int i = debugShapes.Count - 1; i >= 0; i--) {
			if (Time.realtimeSinceStartup >= debugShapes[i].until) {
				GameObject.Destroy(debugShapes[i].shape.gameObject);
				debugShapes.RemoveAt(i);
			}
		}

		// Once five frame times exist, the running-max loop adds all but the single largest and
		// averages the other four. For 0.016, 0.017, 0.1, 0.016, 0.016 the sum without 0.1 is
		// 0.065, giving dt 0.01625, so one hitch does not jerk the camera. The dt passed in is
		// ignored in favour of unscaled time.
		if (deltas.Count > 4) {
			deltas.RemoveAt(0);
		}
		deltas.Add(Time.unscaledDeltaTime);
		if (deltas.Count == 5) {
			dt = 0;
			float large = 0;
			foreach (var delta in deltas) {
				if (delta > large) {
					dt += large;
					large = delta;
				} else {
					dt += delta;
				}
			}
			dt /= 4;
		} else {
			dt = Time.unscaledDeltaTime;
		}

		if (ManagerBehavior.Instance.fade != null) {
			if (Time.realtimeSinceStartup < fadeEnd) {
				ManagerBehavior.Instance.fade.SetColor(Color.Lerp(fadeFrom, fadeTo, ((Time.realtimeSinceStartup - fadeStart) / (fadeEnd - fadeStart))));
			} else {
				ManagerBehavior.Instance.fade.SetColor(fadeTo);
			}
		}

		// While a diorama or a UI scene is open, camera input and motion stop, but fades and debug
		// shapes still update.
		if (DioramaBooth.Instance != null && DioramaBooth.Instance.dioramaBeh != null) {
			return;
		}

		if (Manager<UIManager>.Instance.sceneStack.Count > 0) {
			return;
		}

		// The capture-mode hotkey works only when the debug flow gate is open.
		if (Manager<FlowManager>.Instance.IsGateOpen("Oct.Flow.Debug")) {
			if (Manager<InputManager>.Instance.IsTriggered("Oct.Settings.Global.Controls.Capture.Toggle")) {
				SetCaptureMode(!captureMode);
			}
		}

		if (captureMode) {
			if (Manager<InputManager>.Instance.IsTriggered("Oct.Settings.Global.Controls.Capture.Faster")) {
				velScale *= 1.25f;
			} else if (Manager<InputManager>.Instance.IsTriggered("Oct.Settings.Global.Controls.Capture.Slower")) {
				velScale /= 1.25f;
			}
		} else {
			velScale = 1;
		}

		// Movement uses the target rotation; Rotate refreshes rot after changing it.
		Quaternion rot = Quaternion.Euler(targetEuler);
		// x is pitch from inverted mouse Y, y is yaw from mouse X, each ×25, and z is scroll ×10.
		Vector3 MouseDelta = new Vector3((Input.GetAxis("Mouse Y") * -25), (Input.GetAxis("Mouse X") * 25), (Input.GetAxis("Mouse ScrollWheel") * 10));
		Vector3 KeyboardDelta = Vector3.zero;

		// Mouse input counts only while rotating; keyboard input always counts. Rotate reads
		// KeyboardDelta, so it must be called after KeyboardDelta is filled further down. In
		// capture mode, input is smoothed into orbitVel, and holding Orbit freezes that velocity
		// so the camera keeps circling.
		void Rotate() {
			Vector3 input = Vector3.zero;
			if (rotating) {
				if (MouseDelta.x != 0) {
					input.x += (MouseDelta.x * 10 * dt);
				}
				if (MouseDelta.y != 0) {
					input.y += (MouseDelta.y * 10 * dt);
				}
			}
			input.x += (KeyboardDelta.x * 10 * dt);
			input.y += (KeyboardDelta.y * 10 * dt);

			if (captureMode) {
				if (!Manager<InputManager>.Instance.IsTriggered("Oct.Settings.Global.Controls.Capture.Orbit")) {
					orbitVel = Vector3.Lerp(orbitVel, input, dt * 2);
				}
				input = orbitVel;
			}

			// Keeps running while euler still trails targetEuler, even with no input.
			if (input.magnitude > 0 || ((targetEuler - euler).magnitude > 0)) {
				Vector3 to = (captureMode ? euler : targetEuler) + (input * velScale);
				if (thirdPersonTarget != null) {
					to.x = Mathf.Clamp(to.x, -30, 89);
				} else {
					to.x = Mathf.Clamp(to.x, 0, 89);
				}
				to.y = to.y % 360;
				if (to.y < 0) {
					to.y += 360;
				}
				// Normal mode: the target jumps and euler chases along the shortest arc at (90 +
				// (len/3)³) degrees per second, capped at len. A 30° gap moves at 1090°/s and a 3°
				// gap at 91°/s. Capture mode and aiming set both at once.
				if (!captureMode && !thirdPersonAiming) {
					this.targetEuler = to;
					var delta = targetEuler - euler;
					// Shortest-arc wrap: target yaw 10 and current 350 give −340, corrected to
					// +20.
					if (delta.x > 180) {
						delta.x -= 360;
					} else if (delta.x < -180) {
						delta.x += 360;
					}
					if (delta.y > 180) {
						delta.y -= 360;
					} else if (delta.y < -180) {
						delta.y += 360;
					}
					Vector3 norm = delta;
					float len = norm.magnitude;
					if (len > 0) {
						norm /= len;
						float dist = Mathf.Min((90 + Mathf.Pow((len / 3), 3)) * velScale * dt, len);
						to = euler + (norm * dist);
						to.y = to.y % 360;
						if (to.y < 0) {
							to.y += 360;
						}
						this.euler = to;
					}
				} else {
					this.euler = this.targetEuler = to;
				}
				rot = Quaternion.Euler(targetEuler);
				Manager<TipsManager>.Instance.PerformedAction("Oct.Tips.Navigation.Rotate");
				Manager<SelectionManager>.Instance.CancelMarqueePopup();
			}
		}

		// Keyboard rotation uses the same ±25 scale as the mouse deltas.
		KeyboardDelta.x = Manager<InputManager>.Instance.IsTriggered("Oct.Settings.Global.Controls.Camera.Rotate.Up") ? 25 : Manager<InputManager>.Instance.IsTriggered("Oct.Settings.Global.Controls.Camera.Rotate.Down") ? -25 : 0;
		KeyboardDelta.y = Manager<InputManager>.Instance.IsTriggered("Oct.Settings.Global.Controls.Camera.Rotate.Left") ? 25 : Manager<InputManager>.Instance.IsTriggered("Oct.Settings.Global.Controls.Camera.Rotate.Right") ? -25 : 0;

		// When the offset comes within one step of its target it snaps there. While strength
		// remains it picks a new random target inside a circle of radius strength × length; after
		// that it heads back to zero, and the block goes idle once the offset reaches zero.
		if (cameraShakeStrength > 0 || cameraShakeOffset.magnitude > 0) {
			cameraShakeStrength -= dt;
			Vector2 offsetToTarget = cameraShakeTarget - cameraShakeOffset;
			float len = offsetToTarget.magnitude;
			if (len < dt * 10) {
				cameraShakeOffset = cameraShakeTarget;
				if (cameraShakeStrength > 0) {
					cameraShakeTarget = UnityEngine.Random.insideUnitCircle * cameraShakeStrength * cameraShakeLength;
				} else if (cameraShakeOffset.magnitude > 0) {
					cameraShakeTarget = Vector2.zero;
				}
			} else {
				offsetToTarget /= len;
				cameraShakeOffset += offsetToTarget * dt * 10;
			}
		}

		if (thirdPersonTarget != null) {
			float to = thirdPersonDist;
			thirdPersonInventory.Refresh();
			// In layered view the shown level follows the character's tile height.
			if (Manager<PropManager>.Instance.layered && Manager<PropManager>.Instance.layer != thirdPersonTarget.tilePos.y) {
				Manager<PropManager>.Instance.SetLevel(thirdPersonTarget.tilePos.y);
			}
			if (Manager<InputManager>.Instance.IsTriggered("Oct.Settings.Global.Controls.Controlling.Command")) {
				SetThirdPersonCursor(!thirdPersonCursor);
				if (thirdPersonCursor) {
					Manager<TipsManager>.Instance.PerformedAction("Oct.Tips.Control.EnterManagement");
				} else {
					Manager<TipsManager>.Instance.PerformedAction("Oct.Tips.Control.ExitManagement");
				}
			}
			// With a free cursor, a drag must start off the UI and lasts while the button is held.
			// With a locked cursor the mouse always rotates.
			if (thirdPersonCursor) {
				if (rotating) {
					rotating = Input.GetMouseButton(2) || Manager<InputManager>.Instance.IsTriggered("Oct.Settings.Global.Controls.Camera.RotateAlt");
				} else {
					if (!EventSystem.current.IsPointerOverGameObject()) {
						rotating = Input.GetMouseButtonDown(2) || Manager<InputManager>.Instance.IsTriggered("Oct.Settings.Global.Controls.Camera.RotateAlt");
					}
				}
			} else {
				rotating = true;
			}
			Rotate();
			// Aiming halves the follow distance.
			float dist = thirdPersonAiming ? thirdPersonDist * 0.5f : thirdPersonDist;
			// Probes 0.5 above the chest so a low ceiling can be detected.
			Vector3 lockAt = thirdPersonTarget.pos + Vector3.up * 0.5f;
			Vector3 maxAt = lockAt + Vector3.up * 0.5f;
			CamHits(lockAt, ref maxAt, false, false);
			// First pass: pivot 0.75 above the feet, with the camera pulled in by CamHits.
			pos = targetPos = thirdPersonTarget.pos + Vector3.up * 0.75f;
			Vector3 cpos = pos + rot * new Vector3(0, 0, -dist);
			CamHits(pos, ref cpos, false, false);
			Vector3 offsetBy = cpos - pos;
			// scoreHitY is 0 when a ceiling lies within 0.45 above the chest. scoreHitXZ is 1 at a
			// camera distance of 1 and 0 at 0.5. Aiming gives 0.625. Lerp clamps the score, so
			// wantOffset ranges 0.5 to 0.75; aiming in open space wants 0.65625. The offset rises
			// at 0.25 per second and falls at 1 per second.
			float scoreHitY = (lockAt - maxAt).magnitude < 0.45f ? 0 : 1;
			float scoreHitXZ = (offsetBy.magnitude - 0.5f) / 0.5f;
			float scoreAiming = thirdPersonAiming ? (0.5f + 0.5f * 0.25f) / (0.5f + 1 * 0.5f) : 1;
			float score = Mathf.Min(scoreHitY, scoreHitXZ, scoreAiming); // less than 1 if raycast minimized the distance
			float wantOffset = Mathf.Lerp(0.5f, 0.5f + 1f * 0.25f, score);
			if (thirdPersonOffset < wantOffset) {
				thirdPersonOffset += 1f * 0.25f * dt;
				if (thirdPersonOffset > wantOffset) {
					thirdPersonOffset = wantOffset;
				}
			} else if (thirdPersonOffset > wantOffset) {
				thirdPersonOffset -= 1f * dt;
				if (thirdPersonOffset < wantOffset) {
					thirdPersonOffset = wantOffset;
				}
			}
			// Second pass only below the 0.75 default. The pivot sits at the eased offset, plus
			// 0.625 to the camera's right while aiming, and the camera is cast again from there.
			if (thirdPersonOffset < 0.5f + 1f * 0.25f) { // if wanting less offset than default
				pos = targetPos = thirdPersonTarget.pos + Vector3.up * thirdPersonOffset + rot * Vector3.right * (thirdPersonAiming ? 1f * 0.25f * 2.5f : 0);
				cpos = pos + rot * new Vector3(0, 0, -dist);
				CamHits(pos, ref cpos, false, false);
				offsetBy = cpos - pos;
			}
			// The aim origin is moved along the view ray to the point nearest the character's
			// feet, so nothing between the camera and the character is targeted.
			if (thirdPersonAiming) {
				Vector3 origin = pos;
				Vector3 dir = (rot * Vector3.forward);
				var dirToTarget = (thirdPersonTarget.pos - origin);
				var dot = Vector3.Dot(dir, dirToTarget);
				origin += dir * dot;
				Actor aimActor = null;

				// Defaults to a point 15 ahead, then keeps the nearest accepted ray hit within 10
				// units. The ray skips its own character, transient objects, non-colliding foliage
				// and unbuilt props.
				thirdPersonAimTarget = origin + dir * 15;
				float aimDistance = 15;
				foreach (RaycastHit hitInfo in Physics.RaycastAll(origin, dir, 10, 513)) {
					if (hitInfo.distance <= aimDistance) {
						Vector3 point = hitInfo.point;
						if (hitInfo.collider != null) {
							ActorBehavior actorBehavior = hitInfo.collider.GetComponentInParent<ActorBehavior>();
							if (actorBehavior != null) {
								if (actorBehavior == thirdPersonTarget.behavior) {
									continue;
								}
								if (actorBehavior is OutlineBehavior || actorBehavior is ItemBehavior || actorBehavior is BlobDebrisBehavior || actorBehavior is CommandBehavior || actorBehavior is ProjectileBehavior || actorBehavior is EffectBehavior || actorBehavior is PortalBehavior || (actorBehavior is FoliageBehavior foliageBehavior && ((Foliage)foliageBehavior.actor).type.noCollision)) {
									continue;
								} else if (actorBehavior is PropBaseBehavior propBaseBehavior) {
									if (propBaseBehavior.prop == null || !propBaseBehavior.prop.buildStarted) {
										continue;
									}
								} else if (actorBehavior is CharacterBehavior characterBehavior) {
									var at = characterBehavior.character;
									// Leads a character target: flight time is hit distance over
									// type.speed × (0.5 + 0.5 × Roll), and the part of LeadBy
									// along the view is added. For example, distance 10 at an
									// effective speed 20 gives 0.5 seconds.
									var type = thirdPersonTarget.GetRangedAttackType();
									if (type != null) {
										var relativeDist = hitInfo.distance;
										var relativeSpeed = type.speed * (0.5f + type.Roll(thirdPersonTarget) * 0.5f);
										var relativeT = relativeDist / relativeSpeed;
										var lp = at.LeadBy(relativeT);
										var lpf = dir * Vector3.Dot(lp, dir);
										point += lpf;
									}
								}
								aimActor = actorBehavior.actor;
							}
						}
						thirdPersonAimTarget = point;
						aimDistance = hitInfo.distance;
					}
				}

				// Aim assist runs when the actor chosen on the previous tick is not a character. A
				// radius-5 sweep finds live characters ahead, each projected onto the view with
				// lead. Score is miss distance over Lerp(0.5, 5, along/15): at 15 along, a 2-unit
				// miss scores 0.4. The lowest score under 1 moves the reticle onto the view ray.
				if (thirdPersonAimTargetActor is not Character) {
					var val = thirdPersonTarget.GetRangedFirePos();
					var hits = Physics.SphereCastAll(origin, 5, dir, aimDistance, 1);
					float closest = 1;
					foreach (RaycastHit hitInfo in hits) {
						if (hitInfo.collider != null) {
							var behavior = hitInfo.collider.GetComponentInParent<CharacterBehavior>();
							if (behavior is CharacterBehavior characterBehavior && characterBehavior.character != null && characterBehavior.character != thirdPersonTarget && !characterBehavior.character.dead) {
								var point = hitInfo.distance > 0 ? hitInfo.point : Vector3.zero;
								var actorPos = characterBehavior.character.pos + Vector3.up * 0.5f * characterBehavior.character.type.scale;
								var actorDelta = actorPos - origin;
								var actorDot = Vector3.Dot(dir, actorDelta);
								if (actorDot < 0) {
									continue;
								}
								var type = thirdPersonTarget.GetRangedAttackType();
								if (type != null) {
									var relativeDist = actorDelta.magnitude;
									var relativeSpeed = type.speed * (0.5f + type.Roll(thirdPersonTarget) * 0.5f);
									var relativeT = relativeDist / relativeSpeed;
									var lp = characterBehavior.character.LeadBy(relativeT);
									var lpf = Vector3.Dot(lp, dir);
									actorDot += lpf;
								}
								var showPoint = origin + dir * actorDot;
								var inFrontToActual = actorPos - showPoint;
								var missDist = inFrontToActual.magnitude;
								var aimScore = missDist / Mathf.Lerp(0.5f, 5, actorDot / 15);
								if (aimScore < closest) {
									thirdPersonAimTarget = showPoint;
									closest = aimScore;
								}
							}
						}
					}
				}

				SetThirdPersonAimTargetActor(aimActor);
				reticle.SetActive(true);
				reticle.SetWorldPos(thirdPersonAimTarget);
			} else {
				reticle.SetActive(false);
				thirdPersonAimTarget = Vector3.zero;
				SetThirdPersonAimTargetActor(null);
			}
			// In third person zoom is the actual camera distance. It grows back at 1 unit per
			// second but shrinks to the clipped distance at once, so the camera does not stay
			// behind a wall.
			height = Manager<PathingManager>.Instance.GetFloorBelow(null, pos, BlockingQuery.Camera, out var bq);
			targetZoom = offsetBy.magnitude;
			if (zoom < targetZoom) {
				this.zoom += 1 * dt;
				if (zoom > targetZoom) {
					zoom = targetZoom;
				}
			} else if (zoom > targetZoom) {
				this.zoom = targetZoom;
			}
		} else {
			// fwd is the camera's right axis and bck its forward axis, both flattened onto the
			// ground. Pan speed grows with zoom, at 10 + zoom units per second.
			Vector3 fwd = (rot * Vector3.right);
			Vector3 bck = (rot * Vector3.forward);
			float speed = 10 + this.zoom;
			fwd.y = bck.y = 0;
			fwd.Normalize();
			bck.Normalize();
			var target = this.targetPos;
			Vector3 dst = Vector3.zero;
			if (Manager<InputManager>.Instance.IsTriggered("Oct.Settings.Global.Controls.Camera.Move.Forward")) {
				dst += bck;
			} else if (Manager<InputManager>.Instance.IsTriggered("Oct.Settings.Global.Controls.Camera.Move.Back")) {
				dst -= bck;
			}
			if (Manager<InputManager>.Instance.IsTriggered("Oct.Settings.Global.Controls.Camera.Move.Right")) {
				dst += fwd;
			} else if (Manager<InputManager>.Instance.IsTriggered("Oct.Settings.Global.Controls.Camera.Move.Left")) {
				dst -= fwd;
			}
			if (dst.magnitude > 0) {
				Manager<TipsManager>.Instance.PerformedAction("Oct.Tips.Navigation.Move");
				Manager<SelectionManager>.Instance.CancelMarqueePopup();
			}

			// In capture mode, panning eases a velocity toward the input, giving drift and coast.
			if (captureMode) {
				panVel = Vector3.Lerp(panVel, dst.normalized, dt * 2);
				dst = panVel;
			}

			if (dst.magnitude > 0) {
				dst *= speed * velScale * dt;
				target += dst;
				// Panning is clamped to ±127 on x and z.
				target.x = Mathf.Clamp(target.x, -127, 127);
				target.y = this.height;
				target.z = Mathf.Clamp(target.z, -127, 127);
			}

			// The floor is probed from just under the next layer in layered view, or from height
			// 16 otherwise, and capped at layer + 1. Without layers, the shown level follows the
			// floor under the camera.
			target.y = Manager<PropManager>.Instance.layered ? Manager<PropManager>.Instance.layer + 0.99999f : 16;
			targetHeight = Manager<PathingManager>.Instance.GetFloorBelow(null, target, BlockingQuery.Camera, out var bq);
			if (Manager<PropManager>.Instance.layered) {
				targetHeight = Mathf.Min(targetHeight, Manager<PropManager>.Instance.layer + 1);
			}
			if (!Manager<PropManager>.Instance.layered) {
				Manager<PropManager>.Instance.SetLevel(OctoberMath.FloorToInt(targetHeight));
			}

			// Scroll zooms only with the pointer over the game view, not over UI, and
			// Layers.Navigate not held. Each step is a fifth of the current zoom: from 15 with
			// MouseDelta.z of 1 the target becomes 12, clamped to MinZoom..MaxZoom outside capture
			// mode.
			if (!EventSystem.current.IsPointerOverGameObject()) {
				if (!rotating) {
					rotating = Input.GetMouseButtonDown(2) || Manager<InputManager>.Instance.IsTriggered("Oct.Settings.Global.Controls.Camera.RotateAlt");
				}
				if (!Manager<InputManager>.Instance.IsTriggered("Oct.Settings.Global.Controls.Layers.Navigate")) {
					if (MouseDelta.z != 0) {
						if (Input.mousePosition.x >= 0 && Input.mousePosition.y >= 0 && Input.mousePosition.x <= Screen.width && Input.mousePosition.y <= Screen.height) {
							if (captureMode) {
								targetZoom -= MouseDelta.z * (targetZoom / 5);
							} else {
								targetZoom = Mathf.Clamp(targetZoom - MouseDelta.z * (targetZoom / 5), MinZoom, MaxZoom);
							}
							Manager<TipsManager>.Instance.PerformedAction("Oct.Tips.Navigation.Zoom");
							Manager<SelectionManager>.Instance.CancelMarqueePopup();
						}
					}
				}
			}
			if (rotating) {
				rotating = Input.GetMouseButton(2) || Manager<InputManager>.Instance.IsTriggered("Oct.Settings.Global.Controls.Camera.RotateAlt");
			}
			var previousTargetEuler = euler;
			Rotate();
			// Zoom eases at 5 + gap^1.75 per second, so a 16-unit gap moves at 5 + 128 = 133,
			// capped so it never overshoots. Capture mode eases at the plain gap.
			if (zoom < targetZoom) {
				zoom += ((captureMode ? Mathf.Pow(targetZoom - zoom, 1) : 5 + Mathf.Pow(targetZoom - zoom, 1.75f)) * velScale) * dt;
				if (zoom > targetZoom) {
					zoom = targetZoom;
				}
			} else if (zoom > targetZoom) {
				zoom -= ((captureMode ? Mathf.Pow(zoom - targetZoom, 1) : 5 + Mathf.Pow(zoom - targetZoom, 1.75f)) * velScale) * dt;
				if (zoom < targetZoom) {
					zoom = targetZoom;
				}
			}
			// The pivot sits 0.5 above the floor and is raised by HotdogTest so the line to the
			// camera spot clears terrain and water. Height then rises at 6 + gap³ and falls at 3 +
			// gap² per second, so climbing is faster than descending.
			target.y = targetHeight + 0.5f;
			Vector3 cpos = target + (rot * new Vector3(0, 0, -targetZoom));
			HotdogTest(cpos, ref target, 0.25f);
			targetHeight = target.y;
			if (height < targetHeight) {
				height += ((captureMode ? Mathf.Pow(targetHeight - height, 1.5f) : 6 + Mathf.Pow(targetHeight - height, 3f)) * velScale) * dt;
				if (height > targetHeight) {
					height = targetHeight;
				}
			} else if (height > targetHeight) {
				height -= ((captureMode ? Mathf.Pow(height - targetHeight, 1.5f) : 3 + Mathf.Pow(height - targetHeight, 2f)) * velScale) * dt;
				if (height < targetHeight) {
					height = targetHeight;
				}
			}
			target.y = height;
			this.targetPos = target; // if you want to reference the new value of targetPos below, youll need to do a postupdate
			if (captureMode) {
				pos = targetPos;
			} else {
				// Position chases its target at 12 + gap³ per second, capped at the gap; a 2-unit
				// gap moves at 20 per second. Capture mode places it directly.
				var delta = targetPos - pos;
				float len = delta.magnitude;
				if (len > 0) {
					delta /= len;
					float dist = Mathf.Min((12 + Mathf.Pow(len, 3f)) * velScale * dt, len);
					var oldPos = pos;
					pos += delta * dist;
				}
			}
			if (captureMode) {
				if (Manager<InputManager>.Instance.IsTriggered("Oct.Settings.Global.Controls.Capture.Record")) {
					if (capturePlayback == CapturePlayback.None) {
						capturePlayback = CapturePlayback.Capture;
						captureMark = Time.realtimeSinceStartup;
						captureKeys.Clear();
					} else if (capturePlayback == CapturePlayback.Capture) {
						capturePlayback = CapturePlayback.None;
					}
				} else if (Manager<InputManager>.Instance.IsTriggered("Oct.Settings.Global.Controls.Capture.Play")) {
					if (capturePlayback == CapturePlayback.Playback) {
						capturePlayback = CapturePlayback.None;
					} else if (captureKeys.Count > 0) {
						capturePlayback = CapturePlayback.Playback;
						captureMark = Time.realtimeSinceStartup;
					}
				}

				// Recording appends one key per tick, so key density follows frame rate.
				if (capturePlayback == CapturePlayback.Capture) {
					var key = default(CameraKey);
					key.valid = true;
					key.t = Time.realtimeSinceStartup - captureMark;
					key.pos = pos;
					key.zoom = zoom;
					key.rot = euler;
					key.height = height;
					captureKeys.Add(key);
				} else if (capturePlayback == CapturePlayback.Playback) {
					var keyA = default(CameraKey);
					var keyB = default(CameraKey);
					if (Time.realtimeSinceStartup - captureMark > captureKeys[captureKeys.Count - 1].t) {
						captureMark = Time.realtimeSinceStartup;
					}
					foreach (var key in captureKeys) {
						if (key.t > Time.realtimeSinceStartup - captureMark) {
							keyB = key;
							break;
						}
						keyA = key;
					}
					if (keyA.valid && keyB.valid) {
						if (keyB.rot.y - keyA.rot.y > 180) {
							keyA.rot.y += 360;
						} else if (keyB.rot.y - keyA.rot.y < -180) {
							keyA.rot.y -= 360;
						}
					}
					float part = keyA.valid ? ((Time.realtimeSinceStartup - captureMark) - keyA.t) / (keyB.t - keyA.t) : 1;
					pos = targetPos = Vector3.Lerp(keyA.pos, keyB.pos, part);
					zoom = Mathf.Lerp(keyA.zoom, keyB.zoom, part);
					SetEuler(Vector3.Lerp(keyA.rot, keyB.rot, part));
					height = Mathf.Lerp(keyA.height, keyB.height, part);
				}
			}
		}
	}

	/// <summary>
	/// Searches around pos for a clear view at the current zoom. Pitch offsets are 0, −15, −30 and
	/// −45, and yaw offsets are 0 once and then ±30 to ±150 in steps of 30, for 11 samples per
	/// pitch and 44 in all, each jittered up to ±2.5°. Each sample is a radius-0.5 cast that also
	/// counts hits at distance 0. The first clear view wins; otherwise the one whose cast reached
	/// farthest.
	/// </summary>
	public void FindShot() {
		Vector3 target = euler;
		float farCamDist = 0;
		bool found = false;
		for (int x = 0; !found && x >= -45; x -= 15) {
			for (int y = 0; !found && y < 180; y += 30) {
				for (int direction = -1; !found && direction <= (y == 0 ? 0 : 1); direction += 2) {
					var extra = new Vector3((Random.value - 0.5f) * 5, (Random.value - 0.5f) * 5);
					var inputEuler = euler + new Vector3(x, y * direction) + extra;
					var tempCPos = pos + (Quaternion.Euler(inputEuler) * new Vector3(0, 0, -zoom));
					if (!CamHits(pos, ref tempCPos, false, false, false, radius: 0.5f)) {
						target = inputEuler;
						found = true;
					} else {
						var delta = (tempCPos - pos);
						var dist = delta.magnitude;
						if (dist > farCamDist) {
							farCamDist = dist;
							target = inputEuler;
						}
					}
				}
			}
		}
		// Applied like leaving third person: angles snap, and the pivot is raised by HotdogTest
		// toward a camera spot at targetZoom.
		euler = targetEuler = target;
		Quaternion rot = Quaternion.Euler(euler);
		Vector3 cpos = pos + (rot * new Vector3(0, 0, -targetZoom));
		Vector3 from = pos;
		HotdogTest(cpos, ref from, 0.25f);
		pos = targetPos = from;
		targetHeight = height = from.y;
	}

	/// <summary>
	/// The sphere is parented under ManagerBehavior and expires after lifetime real seconds via
	/// Tick.
	/// </summary>
	public void AddDebugSphere(Vector3 pos, Color color, float radius = 0.125f, float lifetime = 30) {
		var obj = new GameObject {
			transform = {
				parent = ManagerBehavior.Instance.transform,
				position = pos
			}
		};
		var shape = obj.AddComponent<Sphere>();
		shape.Color = color;
		shape.Radius = radius;
		debugShapes.Add(new CameraDebugShape(shape, Time.realtimeSinceStartup + lifetime));
	}

	/// <summary>
	/// Switches the shown level to the floor of pos.y, probes down from that layer, and adds 0.5 to
	/// match the free camera's pivot offset. Without snap, Tick eases height and position toward
	/// the new targets.
	/// </summary>
	public void FocusOn(Vector3 pos, bool snap = false) {
		Manager<PropManager>.Instance.SetLevel(OctoberMath.FloorToInt(pos.y));
		pos.y = Manager<PropManager>.Instance.layer;
		this.targetHeight = pos.y = Manager<PathingManager>.Instance.GetFloorBelow(null, pos, BlockingQuery.Camera, out var bq) + 0.5f;
		this.targetPos = pos;
		if (snap) {
			this.height = targetHeight;
			this.pos = targetPos;
		}
	}

}
