/*
 * Shows an icon that floats above an ActorBehavior for one second. The icon registers itself with
 * the actor and is removed from it on destroy. Each frame it projects the actor's offset position
 * to the screen, scales the icon by distance from the camera, lifts it and fades it out.
 */
using UnityEngine;
using UnityEngine.UI;

public class UIFloatingIconBehavior : UIImageBehavior {
	public ActorBehavior behavior { get; private set; }
	public void SetBehavior(ActorBehavior behavior) {
		this.behavior = behavior;
		behavior.AddFloatingIcon(this);
	}

	public bool realtime { get; private set; }
	public void SetRealtime(bool realtime) {
		this.realtime = realtime;
	}

	public float scale { get; private set; } = 1.0f;
	public void SetScale(float scale) {
		this.scale = scale;
	}

	public float dt { get; private set; } = 0.0f;

	private float worldSortKey;
	
	public override float GetSortKey() {
		return worldSortKey;
	}

	protected override void OnDestroy() {
		behavior.RemoveFloatingIcon(this);
		base.OnDestroy();
	}

	private void Update() {
		dt += realtime ? Time.unscaledDeltaTime : Time.deltaTime;
		if (dt > 1.0f) {
			Destroy(gameObject);
			return;
		}

		Vector3 forward = CameraController.Instance.transform.forward;

		// Records the actor's depth along the camera's forward direction; GetSortKey returns it.
		worldSortKey = Vector3.Dot(forward, behavior.transform.position) + 0.02f;

		forward.y = 0.0f;
		forward.Normalize();
		
		Vector3 worldPos = behavior.transform.position + Quaternion.LookRotation(forward, Vector3.up) * behavior.WorldUIOffset(this);
		
		float forwardDist = CameraController.Instance.ForwardDist(worldPos);

		// Example: a distance of 14 gives a fraction of 0.25 and a square root of 0.5, so the
		// scale is 0.9375 times scale; distances up to 2 give 1.5, and 50 or more give 0.375.
		float bounceScale = Mathf.Lerp(1.5f, 0.375f, Mathf.Pow(Mathf.Clamp((forwardDist - 2) / (50-2),0,1), 0.5f)) * scale;

		transform.localScale = Vector3.one * bounceScale;
		
		if (forwardDist >= 0) {
			transform.position = CameraController.Instance.camera.WorldToScreenPoint(worldPos) + new Vector3(0, (38 + 38*dt)*bounceScale, 0);
		} else {
			// Positions behind the camera are moved off-screen.
			transform.position = new Vector3(0.0f, -100.0f, 0.0f);
		}
		
		Color c = image.color;
		c.a = 1.0f - dt;
		image.color = c;
	}
}
