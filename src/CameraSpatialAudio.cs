/*
 * Plays the looping "CameraWind" clip on this object's AudioSource, with pitch and volume
 * following camera speed and height. The clip is looked up each frame until the audio manager can
 * resolve it. After that, the sound is held silent outside the Playing state. During play,
 * velocity comes from the position change over unscaled frame time.
 */
using UnityEngine;

public class CameraSpatialAudio : MonoBehaviour {
	private AudioClipHandle clip;
	private AudioSource cameraAudioSource;
	private Vector3 previousPostion;
	private float volumeVelocity;

	private void Update() {
		if ((UnityEngine.Object)cameraAudioSource == (UnityEngine.Object)null) {
			if (Manager<AudioManager>.Instance != null && Manager<AudioManager>.Instance.global != null) {
				AudioClipPath audioClipPath = Manager<AudioManager>.Instance.global.GetHandle("CameraWind").Resolve();
				if (audioClipPath != null) {
					AudioClipHandle clip = audioClipPath.GetClip();
					audioClipPath.Free();
					this.cameraAudioSource = ((Component)this).GetComponent<AudioSource>();
					this.cameraAudioSource.clip = clip.loadedClip;
					this.cameraAudioSource.Play();
					this.cameraAudioSource.volume = 0f;
					this.cameraAudioSource.loop = true;
				}
			}
		} else if (ManagerBehavior.Instance.state != ManagerBehavior.GameState.Playing) {
			this.cameraAudioSource.volume = 0f;
			this.volumeVelocity = 0f;
		} else {
			Vector3 velocity = Vector3.zero;
			// A zero unscaled delta would divide by zero, so velocity then stays zero.
			if (Time.unscaledDeltaTime > 0f) {
				velocity = (((Component)this).transform.position - this.previousPostion) / Time.unscaledDeltaTime;
			}

			this.previousPostion = ((Component)this).transform.position;
			float magnitude = velocity.magnitude;
			// Pitch example: a speed of 37.5 gives 0.5, 75 or more gives 1, and anything slower
			// stays at the 0.5 floor.
			float num = Mathf.Clamp(magnitude / 75f, 0.5f, 1f);
			this.cameraAudioSource.pitch = num;
			// Height reaches its full 0.0625 share at y 50. Speed adds up to 0.03125 at 75, so the
			// target volume never exceeds 0.09375.
			float num2 = Mathf.Clamp(((Component)this).transform.position.y / 50f, 0f, 1f) * 0.0625f;
			num2 += Mathf.Clamp(velocity.magnitude / 75f, 0f, 1f) * 0.03125f;
			float num3 = 0.5f;
			// SmoothDamp eases toward the target over about half a second. Resetting
			// volumeVelocity when not playing makes it start from rest.
			this.cameraAudioSource.volume = Mathf.SmoothDamp(this.cameraAudioSource.volume, num2, ref this.volumeVelocity, num3);
		}
	}
}
