/*
 * Shows a clickable icon in screen space above an actor, listed in that actor's triggerIcons. The
 * icons spread out sideways by their index. The first icon moves a shared world anchor toward the
 * actor and the other icons copy it. The anchor slows down as the mouse gets close, so the icon
 * stays still under the pointer. Once activated, an icon fades and destroys itself, and on destroy
 * it takes itself out of the actor's list.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class UIPopupTriggerIconBehavior : UIImageBehavior {
	public Image background;
	
	public ActorBehavior behavior { get; private set; }

	private Vector3 worldPos;
	private float lerpRateTarget = 1;
	private float lerpRate = 1;

	private float hoverColor = 0;
	
	private bool queued;
	private bool activated;

	private float fadeTime = 0;

	private bool targeting;
	
	private float worldSortKey;

	public void SetBehavior(ActorBehavior behavior) {
		this.behavior = behavior;
		behavior.AddTriggerIcon(this);
	}

	public void SetQueued(bool queued) {
		this.queued = queued;
	}

	/// <summary>
	/// Starts a 0.75-second fade and stops the icon from taking any further clicks.
	/// </summary>
	public void Activated() {
		queued = false;
		activated = true;
		fadeTime = 0.75f;

		background.raycastTarget = false;
	}

	public void SetTargeting(bool targeting) {
		this.targeting = targeting;
	}

	public override float GetSortKey() {
		return worldSortKey;
	}

	/// <summary>
	/// An activated icon is left alone so it can finish its fade.
	/// </summary>
	public void Cleanup() {
		if (!activated) {
			Destroy(gameObject);
		}
	}

	protected override void Start() {
		base.Start();
		Manager<UIManager>.Instance.PlayAudio(Manager<AudioManager>.Instance.global.GetHandle("AbilityTriggerAvailable"));
	}

	private void Update() {
		if (behavior == null) {
			Destroy(gameObject);
		}

		Vector3 flattenedCameraForward = CameraController.Instance.transform.forward;
		
		if (activated) {
			fadeTime -= Time.deltaTime;
			if (fadeTime <= 0) {
				Destroy(gameObject);
				return;
			}
		}
		
		// Centres the group of icons: with three icons, indices 0, 1 and 2 get offsets -40, 0 and
		// 40.
		float offset = -((behavior.triggerIcons.Count - 1) * 20) + 40 * behavior.triggerIcons.IndexOf(this);
		{
			if (queued || activated) {
				lerpRateTarget = 1;
			} else {
				Vector3 min = transform.position;
				min.x -= offset;
				
				Vector3 delta = Input.mousePosition - transform.position;
				delta.z = 0;
				
				float zoomScale = Mathf.Pow(Mathf.Clamp(Manager<CameraManager>.Instance.zoom / 75, 0, 1), 0.75f);

				// With zoomScale 1, the pointer closer than 10 pixels gives 0 and 40 pixels or
				// more gives 1. Cubing the value keeps the rate low up close: 25 pixels gives 0.5³
				// + 0.01 = 0.135.
				float mul = Mathf.Clamp((delta.magnitude - (10 / zoomScale)) / (30 / zoomScale), 0, 1);
				lerpRateTarget = Mathf.Pow(mul, 3) + 0.01f;

				Vector3 screenDelta = (CameraController.Instance.camera.WorldToScreenPoint(behavior.transform.position) - CameraController.Instance.camera.WorldToScreenPoint(worldPos));
				screenDelta.Normalize();
				Vector3 mouseDelta = delta.normalized;

				// Keeps the current rate while the pointer lies in the direction the anchor is
				// already heading. Hovering stops the anchor completely.
				lerpRateTarget = Mathf.Max(Vector3.Dot(screenDelta, mouseDelta) * lerpRate, lerpRateTarget);

				if (hovering) {
					lerpRateTarget = 0;
				}
			}
		}

		if (queued) {
			background.color = ManagerBehavior.Instance.buttonDisabledColor;
			image.color = ManagerBehavior.Instance.titleTextColor;
		} else if (activated) {
			// Alpha is fadeTime / 0.5, so the icon is fully opaque until 0.5 s remain and then
			// fades to 0.
			background.color = new Color(ManagerBehavior.Instance.buttonDisabledColor.r, ManagerBehavior.Instance.buttonDisabledColor.g, ManagerBehavior.Instance.buttonDisabledColor.b, fadeTime / 0.5f);
			image.color = new Color(ManagerBehavior.Instance.titleTextColor.r, ManagerBehavior.Instance.titleTextColor.g, ManagerBehavior.Instance.titleTextColor.b, fadeTime / 0.5f);
		} else {
			if (hovering || targeting) {
				// hoverColor moves at 4 per unscaled second, so a full change takes 0.25 s. It
				// tints the background up to 25% toward white.
				hoverColor = Mathf.Min(hoverColor + Time.unscaledDeltaTime * 4, 1);
			} else {
				hoverColor = Mathf.Max(hoverColor - Time.unscaledDeltaTime * 4, 0);
			}

			background.color = Color.Lerp(ManagerBehavior.Instance.buttonColor, Color.white, EasingFunction.EaseInOutExpo(0, 1, hoverColor) * 0.25f);
		}

		if (behavior.triggerIcons.Count > 0) {
			if (behavior.triggerIcons[0] == this) {
				{
					// Only the first icon changes the shared rate. It uses the lowest target among
					// all icons. The rate drops to a lower target at once but climbs back by ×1.25
					// per frame, starting from 0.001 if it was 0: 0.1, then 0.125, then 0.156, and
					// so on, capped at the target.
					float minRate = 1;
					for (int a = 0; a < behavior.triggerIcons.Count; ++a) {
						if (behavior.triggerIcons[a].lerpRateTarget < minRate) {
							minRate = behavior.triggerIcons[a].lerpRateTarget;
						}
					}
					
					if (lerpRate > minRate) {
						lerpRate = minRate;
					} else if (lerpRate < minRate) {
						if (lerpRate <= 0) {
							lerpRate = 0.001f;
						} else {
							lerpRate *= 1.25f;
						}
						
						if (lerpRate > minRate) {
							lerpRate = minRate;
						}
					}
					
					worldPos = Vector3.Lerp(worldPos, behavior.transform.position, lerpRate);
				}
			} else {
				worldPos = behavior.triggerIcons[0].worldPos;
				lerpRate = behavior.triggerIcons[0].lerpRate;
			}
		}

		// The depth along the camera's forward direction is taken before that direction is
		// flattened. Icons over actors further away get higher keys.
		worldSortKey = Vector3.Dot(flattenedCameraForward, behavior.transform.position) + 0.01f;
		// A horizontal forward direction turns the actor's UI offset only around the vertical
		// axis.
		flattenedCameraForward.y = 0;
		flattenedCameraForward.Normalize();

		Vector3 screenWorldPos = worldPos + (Quaternion.LookRotation(flattenedCameraForward, Vector3.up) * behavior.WorldUIOffset(this));
		float distance = CameraController.Instance.ForwardDist(screenWorldPos);
		
		// Scale goes from 1.5 at distance 2 or less down to 0.375 at 50 or more, along a
		// square-root curve. At distance 14: (12/48)^0.5 = 0.5, which gives 0.9375.
		float zoomNormalized = Mathf.Lerp(1.5f, 0.375f, Mathf.Pow(Mathf.Clamp((distance - 2) / 48, 0, 1), 0.5f));
		
		transform.localScale = Vector3.one * zoomNormalized;

		if (distance >= 0) {
			transform.position = CameraController.Instance.camera.WorldToScreenPoint(screenWorldPos) + new Vector3(offset, 42, 0) * zoomNormalized;
		} else {
			// When ForwardDist is negative, the icon is moved below the screen.
			transform.position = new Vector3(0, -100, 0);
		}
	}

	protected override void OnDestroy() {
		if (behavior != null) {
			behavior.RemoveTriggerIcon(this);
		}
		
		base.OnDestroy();
	}
}
