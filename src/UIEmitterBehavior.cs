/*
 * Animates short-lived images under this element. Emit takes an image from the pool, or creates
 * one through UIManager, and records its motion and color range. Update advances every live image
 * in unscaled time and returns it to the pool once its lifetime passes. IsDone reports when no
 * images are live.
 */
using System.Collections.Generic;
using UnityEngine;

public class UIEmitterBehavior : UIElementBehavior {
	private List<UIImageBehavior> pool = new List<UIImageBehavior>();

	/// <summary>
	/// Because this is a value type, Update edits a copy and writes it back into the list.
	/// </summary>
	private struct UIEffectImage {
		public UIImageBehavior image;
		public Vector3 vel;
		public Vector3 accel;
		public Color colorFrom;
		public Color colorTo;
		public float lifetime;
		public float t;
	}
	
	private List<UIEffectImage> images = new List<UIEffectImage>();

	public bool IsDone() {
		return images.Count == 0;
	}

	public UIEmitterBehavior Emit(Texture texture, Vector3 from, Vector3 vel, Vector3 accel, Color colorFrom, Color colorTo, float lifetime) {
		UIEffectImage effectImage = new UIEffectImage();
		if (pool.Count > 0) {
			effectImage.image = pool[0];
			pool.RemoveAt(0);
			effectImage.image.SetActive(true);
		} else {
			effectImage.image = (UIImageBehavior)Manager<UIManager>.Instance.AddImage(this, texture)
				.SetAnchoredPositionWithAnchors(Vector3.zero, Vector2.one * 0.5f, Vector2.one * 0.5f);
		}
		// Pooled images keep their old texture, size and position, so each emit sets them again.
		effectImage.image.SetTexture(texture).SizeToImage();
		effectImage.image.SetAnchoredPosition(from);
		effectImage.image.SetColor(colorFrom);
		effectImage.vel = vel;
		effectImage.accel = accel;
		effectImage.colorFrom = colorFrom;
		effectImage.colorTo = colorTo;
		effectImage.lifetime = lifetime;
		images.Add(effectImage);
		return this;
	}

	public void Update() {
		// The loop runs backwards so that RemoveAt does not skip the next entry.
		for (int i = images.Count - 1; i >= 0; --i) {
			UIEffectImage image = images[i];
			image.t += Time.unscaledDeltaTime;

			if (image.t > image.lifetime) {
				image.image.SetActive(false);
				pool.Add(image.image);
				images.RemoveAt(i);
			} else {
				image.image.SetColor(Color.Lerp(image.colorFrom, image.colorTo, image.t / image.lifetime));
				// This is a constant-acceleration step. Example: vel (0, 100), accel (0, -200) and
				// dt 0.1 move the image up by 9, and vel becomes 80.
				image.image.SetAnchoredPosition(image.image.GetAnchoredPosition() + image.vel * Time.unscaledDeltaTime + 0.5f*image.accel*Time.unscaledDeltaTime*Time.unscaledDeltaTime);
				image.vel += image.accel * Time.unscaledDeltaTime;
				images[i] = image;
			}
		}
	}
}
