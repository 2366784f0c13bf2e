/*
 * Extension methods that move a GameObject and, optionally, its descendants to a layer, including
 * inactive descendants. SetRenderablesLayer changes only descendants that carry a Renderer, but it
 * always changes the parent itself.
 */
using UnityEngine;

public static class GameObjectExtension
{
	public static void SetLayer(this GameObject parent, int layer, bool includeChildren = true)
	{
		parent.layer = layer;
		if (includeChildren) {
			// GetComponentsInChildren also returns the parent's own Transform, so the parent's
			// layer is assigned twice.
			foreach (Transform trans in parent.transform.GetComponentsInChildren<Transform>(true)) {
				trans.gameObject.layer = layer;
			}
		}
	}

	public static void SetRenderablesLayer(this GameObject parent, int layer, bool includeChildren = true)
	{
		parent.layer = layer;
		if (includeChildren) {
			foreach (Renderer renderer in parent.transform.GetComponentsInChildren<Renderer>(true)) {
				renderer.gameObject.layer = layer;
			}
		}
	}
}
