/*
 * Renders breach trophy items with the shader registered as "BreachRelic", swapped in after the
 * base material setup.
 */
using UnityEngine;


public class BreachTrophyInstancedItemBehavior : InstancedItemBehavior {
	public override void InitInstancedMaterial(Renderer renderer, Material mat) {
		base.InitInstancedMaterial(renderer, mat);

		mat.shader = ManagerBehavior.Instance.unityShaders["BreachRelic"];
	}
}
