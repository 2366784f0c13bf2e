/*
 * Gives outline mesh pieces their own shader, sets a material named "colorStrand" to no instance
 * color, and stores a descriptor string.
 */
using UnityEngine;

public class OutlineMeshBehavior : OctBehavior {
	public string descriptor { get; private set; }
	public void SetDescriptor(string descriptor) => this.descriptor = descriptor;

	public override void InitInstancedMaterial(Renderer renderer, Material mat) {
		base.InitInstancedMaterial(renderer, mat);
		mat.shader = ManagerBehavior.Instance.OutlineMeshShader;
		if(mat.name == "colorStrand"){
			mat.SetInt("_InstanceColor", (int)ManagerBehavior.InstanceColor.None);
		}
	}
}
