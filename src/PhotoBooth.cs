/*
 * Renders a single target GameObject into a texture with a dedicated camera and light. SetTarget
 * chooses either a portrait's texture, with the camera parented under the target's "Portrait"
 * child, or the shared texture at the camera's saved default pose. While a target is set, Update
 * starts one render per frame. Each render runs at end of frame on layer 10, and the optional
 * capture callback fires once afterward.
 */
using System;
using System.Collections;
using UnityEngine;

public class PhotoBooth : MonoBehaviour
{
	public static PhotoBooth Instance { get; private set; }

	public Camera camera;

	public Light light;

	public RenderTexture texture;

	public Quaternion defaultRotation { get; private set; }
	public Vector3 defaultPosition { get; private set; }

	public Action onCapture { get; private set; }

	public void Start()
	{
		Instance = this;
		// The camera's starting local pose is saved so the non-portrait branch of SetTarget can
		// restore it after a portrait moved it.
		defaultRotation = camera.transform.localRotation;
		defaultPosition = camera.transform.localPosition;
	}

	public PortraitFacet portrait { get; private set; }

	public GameObject target { get; private set; }

	public void SetTarget(GameObject target, Action onCapture = null, PortraitFacet portrait = null, float orthoSize = 0.2f)
	{
		camera.orthographicSize = orthoSize;
		this.target = target;
		this.portrait = portrait;

		this.onCapture = onCapture;
		if (target == null)
		{
			// With no target, the shared texture is cleared to transparent. The previously active
			// render texture is restored afterward so other rendering is unaffected.
			var active = RenderTexture.active;
			RenderTexture.active = texture;
			GL.Clear(true, true, Color.clear);
			RenderTexture.active = active;
		}
		if (portrait != null)
		{
			camera.targetTexture = portrait.GetPhotoBoothRenderTexture();
			camera.transform.localRotation = Quaternion.identity;
			camera.transform.localPosition = Vector3.zero;
			// The portrait path requires a non-null target with a "Portrait" child, since it is
			// read here unconditionally.
			camera.transform.SetParent(target.transform.FindInChildren("Portrait"), false);
		}
		else
		{
			camera.targetTexture = texture;
			camera.transform.localRotation = defaultRotation;
			camera.transform.localPosition = defaultPosition;
			camera.transform.SetParent(transform, false);
		}
	}

	IEnumerator Render()
	{
		yield return new WaitForEndOfFrame();
		if (target != null)
		{
			// _TacticalView is zeroed only when a capture callback is pending, and its old value
			// is restored before the callback runs.
			var tacticalView = Shader.GetGlobalFloat("_TacticalView");
			if (onCapture != null)
			{
				Shader.SetGlobalFloat("_TacticalView", 0f);
			}
			var layer = target.gameObject.layer;
			// The target's renderables move to layer 10 for the render and then return to the
			// target object's own layer.
			target.SetRenderablesLayer(10);

			light.enabled = true;
			camera.Render();
			light.enabled = false;

			target.SetRenderablesLayer(layer);
			if (onCapture != null)
			{
				Shader.SetGlobalFloat("_TacticalView", tacticalView);
				onCapture.Invoke();
				// The callback is one-shot; later frames keep rendering but do not call it again.
				onCapture = null;
			}
		}
		yield return null;
	}

	void Update()
	{
		if (target != null)
		{
			StartCoroutine(Render());
		}
	}
}
