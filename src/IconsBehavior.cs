/*
 * Captures a 64×64 icon of a game object with a dedicated camera. SetTarget parents this object to
 * the target and prepares the render texture. On each Update while a target is set, a coroutine
 * waits for the end of the frame. It then moves the target's renderables to layer 11 for the
 * camera render, restores their layer and copies the image into the target texture. Finally it
 * runs the one-shot callback and clears the target, which returns this object to the pose Start
 * recorded. Start also publishes the static instance.
 */
using System.Collections;
using UnityEngine;

public class IconsBehavior : MonoBehaviour
{
	public void SetTarget(GameObject target, Texture2D texture = null, System.Action onCapture = null)
	{
		this.target = target;
		this.targetTexture = texture;
		this.onCapture = onCapture;
		if (target != null)
		{
			if (this.renderTexture != null)
			{
				// The existing texture is cleared by swapping it in as the active render target,
				// then restoring the previous one, so an earlier icon doesn't show through.
				RenderTexture active = RenderTexture.active;
				RenderTexture.active = this.renderTexture;
				GL.Clear(true, true, Color.clear);
				RenderTexture.active = active;
			}
			else
			{
				this.renderTexture = new RenderTexture(64, 64, 32);
				this.renderTexture.filterMode = FilterMode.Bilinear;
				this.renderTexture.wrapMode = TextureWrapMode.Clamp;
				this.runtimeCamera.targetTexture = this.renderTexture;
			}
			base.transform.parent = target.transform;
			base.transform.localPosition = Vector3.zero;
			base.transform.localRotation = Quaternion.identity;
			base.transform.localScale = Vector3.one;
		}
		else
		{
			base.transform.parent = null;
			base.transform.rotation = this.defaultRotation;
			base.transform.position = this.defaultPosition;
			base.transform.localScale = Vector3.one;
		}
	}

	public void Start()
	{
		IconsBehavior.Instance = this;
		this.defaultRotation = base.transform.rotation;
		this.defaultPosition = base.transform.position;
	}

	private IEnumerator Render()
	{
		yield return new WaitForEndOfFrame();
		if (this.target != null)
		{
			int layer = this.target.gameObject.layer;
			this.target.SetRenderablesLayer(11, true);
			this.runtimeCamera.Render();
			this.target.SetRenderablesLayer(layer, true);
			Graphics.CopyTexture(this.renderTexture, this.targetTexture);
			base.transform.SetParent(null);
			if (this.onCapture != null)
			{
				this.onCapture();
				this.onCapture = null;
			}
			this.SetTarget(null, null, null);
		}
		yield return null;
		yield break;
	}

	private void Update()
	{
		if (this.target != null)
		{
			// Once the coroutine clears the target, Update stops starting new renders.
			base.StartCoroutine(this.Render());
		}
	}

	public Quaternion defaultRotation { get; private set; }

	public Vector3 defaultPosition { get; private set; }

	public System.Action onCapture { get; private set; }

	public GameObject target { get; private set; }

	public Texture2D targetTexture { get; private set; }

	public static IconsBehavior Instance;

	public Camera runtimeCamera;

	private RenderTexture renderTexture;
}
