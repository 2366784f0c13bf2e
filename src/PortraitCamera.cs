/*
 * Re-renders a portrait facet's target every frame through its own camera and light. Rendering is
 * skipped while the UI canvas is disabled, time is stopped or the facet is not live. Each render
 * moves the target to layer 10 at end of frame and forces the character opacity override on only
 * for that render.
 */
using System.Collections;
using UnityEngine;

public class PortraitCamera : MonoBehaviour
{
	public Camera camera;

	public Light light;

	public GameObject target;

	public PortraitFacet facet;

	IEnumerator Render()
	{
		yield return new WaitForEndOfFrame();
		// The override is set to 1 for the render and reset to 0 afterward, so other rendering
		// sees 0.
		Shader.SetGlobalFloat("_CharacterOpacityOverride", 1f);

		var layer = target.gameObject.layer;
		target.SetRenderablesLayer(10);

		light.enabled = true;
		camera.Render();
		light.enabled = false;

		target.SetRenderablesLayer(layer);
		Shader.SetGlobalFloat("_CharacterOpacityOverride", 0f);
		yield return null;
	}

	void Update()
	{
		// A dilation of 0 or less, or a hidden canvas, suspends portrait updates.
		if (ManagerBehavior.Instance.canvas.enabled && Manager<TimeManager>.Instance.dilation > 0f && facet.live)
		{
			StartCoroutine(Render());
		}
	}
}
